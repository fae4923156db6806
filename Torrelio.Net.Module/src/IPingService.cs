using System;
using System.Threading.Tasks;

namespace Torrelio.Net.Module
{
    /// <summary>
    /// A module that can be pinged.
    /// </summary>
    public interface IPingService
    {
        /// <summary>
        /// Pings the module.
        /// </summary>
        Task<ModuleOperationResult> Ping(TimeSpan timeout);
    }
}
