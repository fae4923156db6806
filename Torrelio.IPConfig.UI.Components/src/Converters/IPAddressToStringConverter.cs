using System;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Data;

namespace Torrelio.IPConfig.UI.Components.Converters
{
    /// <summary>
    /// Shows an IPv4 address as dotted text and reads it back. WPF has no text converter for
    /// IPAddress.
    /// </summary>
    [ValueConversion(typeof(IPAddress), typeof(String))]
    public sealed class IPAddressToStringConverter : IValueConverter
    {
        /// <summary>
        /// A null address shows as empty text.
        /// </summary>
        public Object Convert(Object value, Type targetType, Object parameter, CultureInfo culture)
        {
            if (value != null && !(value is IPAddress))
                throw new ArgumentException("The value type must be IPAddress, not '" + value.GetType().Name + "'.", nameof(value));

            return value?.ToString() ?? String.Empty;
        }

        /// <summary>
        /// Accepts four dot-separated decimal numbers, for example "192.168.0.10". Returning
        /// UnsetValue rejects the input (empty text too), so the bound source keeps its old value.
        /// </summary>
        public Object ConvertBack(Object value, Type targetType, Object parameter, CultureInfo culture)
        {
            if (value != null && value.GetType() != typeof(string))
                throw new ArgumentException("The value type must be String, not " + value.GetType().Name + ".", nameof(value));

            var text = ((String)value)?.Trim();
            if (!String.IsNullOrEmpty(text)
                && text.Split('.').Length == 4
                && IPAddress.TryParse(text, out var address)
                && address.AddressFamily == AddressFamily.InterNetwork)
                return address;

            return DependencyProperty.UnsetValue;
        }
    }
}
