using System.Collections.Generic;

namespace Torrelio.Net.Module
{
    /// <summary>
    /// A network module found by a scanner.
    /// </summary>
    public interface IModule
    {
        /// <summary>
        /// Gets the description as defined by the module.
        /// </summary>
        string Description { get; }

        /// <summary>
        /// Gets the versions of the module's firmware and hardware.
        /// </summary>
        IReadOnlyList<VersionInfo> Versions { get; }

        /// <summary>
        /// Gets or sets the authentication used when the module requires it.
        /// </summary>
        object Authentication { get; set; }

        /// <summary>
        /// Gets a value indicating whether authentication is required to change the module.
        /// </summary>
        bool IsAuthenticationRequired { get; }

        /// <summary>
        /// Gets a value indicating whether <see cref="IsAuthenticationRequired"/> is supported.
        /// </summary>
        bool IsAuthenticationRequiredSupported { get; }
    }
}
