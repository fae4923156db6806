/*
 * Extension that formats a module's MAC address as hex bytes joined by hyphens. It handles
 * HicpModule and ShicpModule and throws for null or any other module type.
 */
using System;
using Torrelio.Net.Hicp;
using Torrelio.Net.Module;
using TORRELIO.Common;

namespace Torrelio.IPConfig.UI.Components.Model
{
    internal static class ModuleExtensions
    {
        public static String GetModuleMacAddressString(this IModule module)
        {
            if (module == null)
                throw new ArgumentNullException(nameof(module));

            var hicpModule = module as HicpModule;
            if (hicpModule != null)
                return Converter.ToHexString(hicpModule.MacId.GetAddressBytes(), "-");

            var shicpModule = module as ShicpModule;
            if (shicpModule != null)
                return Converter.ToHexString(shicpModule.MacId.GetAddressBytes(), "-");

            // Any other IModule implementation ends up here, so each new module type needs its own
            // branch above.
            throw new NotImplementedException("Retrieving the MAC adress of " + module.GetType().Name + " instances is not supported.");
        }
    }
}
