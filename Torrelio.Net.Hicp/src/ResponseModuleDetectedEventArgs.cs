/*
 * Adds a BaseModule instance to the source MAC and message kept by the base class, so one event
 * carries the module object itself.
 */
using System.Net.NetworkInformation;

namespace Torrelio.Net.Hicp
{
    internal class ResponseModuleDetectedEventArgs : ResponseEventArgs
    {
        public ResponseModuleDetectedEventArgs(
            PhysicalAddress physicalAddress,
            ResponseMessage message,
            BaseModule detectedModule)
            : base(physicalAddress, message)
        {
            DetectedModule = detectedModule;
        }

        public BaseModule DetectedModule { get; }
    }
}
