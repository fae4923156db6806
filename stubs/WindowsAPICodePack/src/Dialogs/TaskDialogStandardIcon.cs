// Stand-in for the Windows API Code Pack task dialog package, which NuGet does not serve here.
namespace Microsoft.WindowsAPICodePack.Dialogs
{
    /// <summary>
    /// The icons a <see cref="TaskDialog"/> can show.
    /// </summary>
    public enum TaskDialogStandardIcon
    {
        Information,
        Error,
    }
}
