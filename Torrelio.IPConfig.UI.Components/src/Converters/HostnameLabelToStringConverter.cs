/*
 * Passes hostname labels through unchanged from source to target and validates them on the way
 * back. ConvertBack turns null or empty into an empty string when the matching flag allows it. It
 * otherwise accepts only labels of 1 to 63 letters, digits or hyphens that start with a letter or
 * digit. Anything else returns DependencyProperty.UnsetValue, so the source is not updated.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Data;

namespace Torrelio.IPConfig.UI.Components.Converters
{
    [ValueConversion(typeof(String), typeof(String))]
    public sealed class HostnameLabelToStringConverter : IValueConverter
    {
        /// <summary>
        /// Both flags default to true. Setting one to false makes ConvertBack return UnsetValue for
        /// that input instead of an empty string.
        /// </summary>
        public Boolean AcceptNullAsLabel { get; set; } = true;
        public Boolean AcceptEmptyStringAsLabel { get; set; } = true;

        public Object Convert(Object value, Type targetType, Object parameter, CultureInfo culture)
        {
            if (value != null && value.GetType() != typeof(string))
                throw new ArgumentException("The value type must be String, not '" + value.GetType().Name + "'.");

            if (targetType != typeof(string))
                throw new ArgumentException("The target type must be String, not '" + targetType?.Name + "'.");

            // No formatting is done here, and null passes straight through to the target.
            return value;
        }

        public object ConvertBack(Object value, Type targetType, Object parameter, CultureInfo culture)
        {
            if (value != null && value.GetType() != typeof(string))
                throw new ArgumentException("The value type must be String, not " + value.GetType().Name + ".");

            if (targetType != typeof(string))
                throw new ArgumentException("The target type must be String, not " + targetType?.Name + ".");

            string label = (String)value;

            if (label == null)
            {
                if (AcceptNullAsLabel)
                    return String.Empty;
                else
                    return DependencyProperty.UnsetValue;
            }

            if (label == String.Empty)
            {
                if (AcceptEmptyStringAsLabel)
                    return String.Empty;
                else
                    return DependencyProperty.UnsetValue;
            }

            // The lookahead caps the whole label at 63 characters, and the first character must be
            // a letter or digit. So "a-b" and "abc-" match, while "-ab", "a.b" and a 64-character
            // label do not.
            const string hostnameLabelRegexPattern = @"^(?=.{1,63}$)([A-Za-z0-9]([A-Za-z0-9]|-){0,62})$";
            if (!Regex.IsMatch(label, hostnameLabelRegexPattern))
                return DependencyProperty.UnsetValue;

            return value;
        }
    }
}
