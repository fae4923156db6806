using System;

namespace Torrelio.Net.Module
{
    /// <summary>
    /// Carries a module found by a scan.
    /// </summary>
    public class ModuleDetectedEventArgs<T> : EventArgs
    {
        public ModuleDetectedEventArgs(T module)
        {
            DetectedModule = module;
        }

        /// <summary>
        /// Gets the module found.
        /// </summary>
        public T DetectedModule { get; }
    }
}
