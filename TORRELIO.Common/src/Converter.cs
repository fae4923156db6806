using System;
using System.Linq;

namespace TORRELIO.Common
{
    /// <summary>
    /// Conversions between values and their text forms.
    /// </summary>
    public static class Converter
    {
        /// <summary>
        /// Writes each byte as two upper-case hex digits, with the separator between bytes, for
        /// example "00-30-11-0A" for the separator "-".
        /// </summary>
        public static string ToHexString(byte[] bytes, string separator)
        {
            if (bytes == null)
                throw new ArgumentNullException(nameof(bytes));

            return string.Join(separator ?? string.Empty, bytes.Select(item => item.ToString("X2")));
        }
    }
}
