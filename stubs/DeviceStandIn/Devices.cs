// Part of the device stand-in (stubs/DeviceStandIn), not a device: starts the HICP/SHICP and AT
// halves for the modules of the file.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Torrelio.DeviceStandIn
{
    /// <summary>
    /// The modules being played: the HICP/SHICP ones over UDP, the AT ones over raw frames.
    /// </summary>
    public sealed class Devices : IDisposable
    {
        private readonly List<IDisposable> _parts = new List<IDisposable>();

        public static Devices Start(IList<ModuleSpec> modules)
        {
            var devices = new Devices();
            var hicp = modules.Where(m => m.Kind == "shicp" || m.Kind == "hicp").ToList();
            var at = modules.Where(m => m.Kind == "at").ToList();
            if (hicp.Count > 0)
            {
                devices._parts.Add(HicpDevices.Start(hicp));
            }

            if (at.Count > 0)
            {
                devices._parts.Add(AtDevices.Start(at));
            }

            return devices;
        }

        public void Dispose()
        {
            foreach (var part in _parts)
            {
                part.Dispose();
            }
        }
    }
}
