using TORRELIO.Common;

namespace Torrelio.IPConfig.UI.Components.Services
{
    /// <summary>
    /// The error handler that the view models pass to their async commands.
    /// </summary>
    public interface IAsyncCommandErrorHandler : IErrorHandler
    {
    }
}
