using System;
using System.Threading.Tasks;

namespace Torrelio.Net.Module
{
    /// <summary>
    /// A module that can be told to wink.
    /// </summary>
    public interface IWinkService : IModule
    {
        /// <summary>
        /// Gets a value indicating whether the module can wink.
        /// </summary>
        bool IsWinkable { get; }

        /// <summary>
        /// Gets a value indicating whether the module answers a wink.
        /// </summary>
        bool IsRespondingToWink { get; }

        /// <summary>
        /// Makes the module wink.
        /// </summary>
        Task<ModuleOperationResult> Wink(TimeSpan timeout);
    }
}
