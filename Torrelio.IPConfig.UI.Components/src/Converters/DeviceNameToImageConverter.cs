/*
 * Turns a device name string into a bitmap image for WPF binding. A pattern matcher, built once
 * per converter instance, maps the name to an image path. A relative path is resolved against the
 * entry assembly's folder. When no pattern matches, the converter returns
 * DependencyProperty.UnsetValue so the binding falls back. Converting back is not supported.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GalaSoft.MvvmLight;
using Torrelio.IPConfig.UI.Components.Model;

namespace Torrelio.IPConfig.UI.Components.Converters
{
    [ValueConversion(typeof(String), typeof(ImageSource))]
    public sealed class DeviceNameToImageConverter : IValueConverter
    {
        /// <summary>
        /// At design time an empty matcher is used, so every name maps to no image. Otherwise the
        /// pattern file is read from the entry assembly's folder while the converter is being
        /// constructed, so a missing or malformed file makes construction throw.
        /// </summary>
        DeviceImagePatternMatcher deviceImagePatternMatcher = ViewModelBase.IsInDesignModeStatic ? 
                                                              new DeviceImagePatternMatcher() : 
                                                              DeviceImagePatternMatcher.Load(Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), Properties.Settings.Default.DevicePatternsAndImagePathRelativeFileName));

        public Object Convert(Object value, Type targetType, Object parameter, CultureInfo culture)
        {
            // A null name yields no image rather than an error.
            if (value == null)
                return DependencyProperty.UnsetValue;

            if(value != null && value.GetType() != typeof(string))
                throw new ArgumentException("The value type must be a string, not '" + value.GetType().Name + "'.", nameof(value));

            var assignableFromType = typeof(ImageSource);
            // IsAssignableFrom accepts ImageSource itself or any type derived from it. Object or a
            // null targetType fails and throws.
            if (assignableFromType.IsAssignableFrom(targetType) != true)
                throw new ArgumentException("The target type must be an " + assignableFromType.Name + ", not '" + targetType?.Name + "'.", nameof(targetType));

            string imagePath;
            imagePath = deviceImagePatternMatcher.GetImagePathForDeviceName((string)value);
            // With the entry assembly in C:\App, the path Images\x.png becomes
            // C:\App\Images\x.png. A rooted path is used unchanged.
            if (imagePath != null && !Path.IsPathRooted(imagePath))
                imagePath = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), imagePath);
            if (imagePath == null)
                return DependencyProperty.UnsetValue;

            return new BitmapImage(new Uri(imagePath, UriKind.Absolute));
        }

        Object IValueConverter.ConvertBack(Object value, Type targetType, Object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
