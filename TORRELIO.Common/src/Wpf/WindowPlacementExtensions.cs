using System;
using System.Globalization;
using System.Windows;

namespace TORRELIO.Common.Wpf
{
    /// <summary>
    /// Saves and restores a window's position, size and state as a string.
    /// </summary>
    public static class WindowPlacementExtensions
    {
        private const char Separator = ';';

        /// <summary>
        /// Returns the window's normal (restored) bounds and its state as
        /// "left;top;width;height;state", in the invariant culture. A minimized window is stored
        /// as normal, so it does not start minimized.
        /// </summary>
        public static string GetPlacement(this Window window)
        {
            if (window == null)
                throw new ArgumentNullException(nameof(window));

            // RestoreBounds holds the normal bounds also while the window is maximized; it is
            // empty before the window was ever shown.
            var bounds = window.RestoreBounds;
            if (bounds.IsEmpty)
                bounds = new Rect(window.Left, window.Top, window.Width, window.Height);

            var state = window.WindowState == WindowState.Minimized ? WindowState.Normal : window.WindowState;

            return string.Join(Separator.ToString(),
                bounds.Left.ToString("R", CultureInfo.InvariantCulture),
                bounds.Top.ToString("R", CultureInfo.InvariantCulture),
                bounds.Width.ToString("R", CultureInfo.InvariantCulture),
                bounds.Height.ToString("R", CultureInfo.InvariantCulture),
                state.ToString());
        }

        /// <summary>
        /// Applies a placement from <see cref="GetPlacement"/>. Call it before the window is
        /// shown, for example in SourceInitialized. A string that is not such a placement is
        /// ignored, so a damaged setting leaves the default placement.
        /// </summary>
        public static void SetPlacement(this Window window, string placement)
        {
            if (window == null)
                throw new ArgumentNullException(nameof(window));

            var parts = placement?.Split(Separator);
            if (parts == null || parts.Length != 5
                || !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var left)
                || !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var top)
                || !double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var width)
                || !double.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var height)
                || !Enum.TryParse(parts[4], out WindowState state)
                || width <= 0 || height <= 0)
                return;

            window.WindowStartupLocation = WindowStartupLocation.Manual;
            window.Left = left;
            window.Top = top;
            window.Width = width;
            window.Height = height;
            window.WindowState = state == WindowState.Minimized ? WindowState.Normal : state;
        }
    }
}
