// Stand-in for the Windows API Code Pack task dialog package, which NuGet does not serve here.
using System;

namespace Microsoft.WindowsAPICodePack.Dialogs
{
    /// <summary>
    /// A button of a <see cref="TaskDialog"/>.
    /// </summary>
    public class TaskDialogButton
    {
        /// <summary>
        /// Creates a button with a name and the text it shows.
        /// </summary>
        public TaskDialogButton(string name, string text)
        {
            Name = name;
            Text = text;
        }

        /// <summary>
        /// The name of the button.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// The text on the button.
        /// </summary>
        public string Text { get; }

        /// <summary>
        /// Raised when the button is clicked. The dialog stays open until a handler closes it.
        /// </summary>
        public event EventHandler Click;

        internal void RaiseClick()
        {
            Click?.Invoke(this, EventArgs.Empty);
        }
    }
}
