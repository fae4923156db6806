using System;
using System.Threading.Tasks;

namespace Torrelio.Net.Module
{
    /// <summary>
    /// A module whose modified configuration can be applied or discarded.
    /// </summary>
    public interface IConfigurable
    {
        /// <summary>
        /// Sends the modified configuration to the module.
        /// </summary>
        Task<ModuleOperationResult> ApplyConfiguration(TimeSpan timeout);

        /// <summary>
        /// Restores the configuration read from the module.
        /// </summary>
        void DiscardModifiedConfiguration();
    }
}
