// Stand-in for the network modules that Torrelio IPConfig finds: not a device, but a program
// on this machine that answers on the loopback interface as the modules named in its file would.
using System;
using System.Threading;

namespace Torrelio.DeviceStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: DeviceStandIn <modules file>");
                return 2;
            }

            var modules = ModuleSpec.Load(args[0]);
            using (var devices = Devices.Start(modules))
            {
                Console.WriteLine($"Playing {modules.Count} module(s) on lo; press Ctrl+C to stop.");
                var stop = new ManualResetEventSlim();
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
                stop.Wait();
            }

            return 0;
        }
    }
}
