// Stand-in for the Windows API Code Pack task dialog package, which NuGet does not serve here.
namespace Microsoft.WindowsAPICodePack.Dialogs
{
    /// <summary>
    /// Where a <see cref="TaskDialog"/> shows its expandable details.
    /// </summary>
    public enum TaskDialogExpandedDetailsLocation
    {
        /// <summary>
        /// Below the buttons.
        /// </summary>
        ExpandFooter,
    }
}
