using System;
using System.Threading.Tasks;

namespace Torrelio.Net.Module
{
    /// <summary>
    /// A module that can be restarted.
    /// </summary>
    public interface IRestartService
    {
        /// <summary>
        /// Restarts the module.
        /// </summary>
        Task<ModuleOperationResult> Restart(RestartMode mode, TimeSpan timeout);
    }
}
