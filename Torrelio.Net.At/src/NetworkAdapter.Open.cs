using System;
using SharpPcap;

namespace Torrelio.Net.At
{
    internal partial class NetworkAdapter
    {
        /// <summary>
        /// Read timeout of the capture device in milliseconds.
        /// </summary>
        private const int ReadTimeoutInMilliseconds = 100;
        private const int EthernetHeaderSizeInBytes = 14;

        /// <summary>
        /// Opens the capture device and starts capturing in the background. Any failure to do so is
        /// reported as InvalidOperationException.
        /// </summary>
        private void Open()
        {
            try
            {
                // Immediate delivery, so a module's reply reaches the waiting command at once. The
                // capture length is that of the largest AT frame, which leaves room in the
                // kernel's buffer for many replies.
                _device.Open(new DeviceConfiguration
                {
                    Mode = DeviceModes.MaxResponsiveness,
                    ReadTimeout = ReadTimeoutInMilliseconds,
                    Snaplen = EthernetHeaderSizeInBytes + MaxPayloadSizeInBytes,
                });
                _device.StartCapture();
            }
            catch (PcapException exception)
            {
                if (_device.Opened)
                {
                    _device.Close();
                }

                throw new InvalidOperationException($"Failed to open the network adapter {_device.Name}.", exception);
            }
        }
    }
}
