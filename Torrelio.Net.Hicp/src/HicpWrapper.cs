/*
 * A single, lazily created bridge to the native library. It registers one managed callback when it
 * is first built and turns each native event into a ResponseEventArgs. Responding devices are
 * classified as ShicpModule or HicpModule. Its start, stop, discover and mass-restart methods pass
 * straight through to native calls and return their result codes.
 */
namespace Torrelio.Net.Hicp
{
    using System;
    using System.Net.NetworkInformation;

    internal class HicpWrapper
    {
        private const int NotShicp = 0;
        /// <summary>
        /// Keeping the delegate in a field keeps it reachable for the wrapper's lifetime. The
        /// native side holds only a function pointer to it.
        /// </summary>
        private readonly NativeMethods.ShicpEventCallback shicpCallback;
        /// <summary>
        /// Lazy with a factory defaults to thread-safe execution, so concurrent first access still
        /// builds a single instance.
        /// </summary>
        private static readonly Lazy<HicpWrapper> _instance = new Lazy<HicpWrapper>(delegate () {
            return new HicpWrapper();
        });

        public event EventHandler<ResponseEventArgs> ResponseReceived;

        protected virtual void OnResponseReceived(ResponseEventArgs e)
        {
            ResponseReceived?.Invoke(this, e);
        }

        private HicpWrapper()
        {

            this.shicpCallback = new NativeMethods.ShicpEventCallback(this.ShicpCallback);
            NativeMethods.ShicpRegisterCallBack(this.shicpCallback);
        }

        internal static HicpWrapper Instance => _instance.Value;

        private void ShicpCallback(ShicpCallbackMessage eventMessage, UIntPtr moduleId, ref HicpMacId physicalId, ushort errorCode, IntPtr userValue)
        {
            byte shicpKeyValue = 0;
            BaseModule module = null;
            HicpResult result;
            uint id = moduleId.ToUInt32();
            uint ipAddress = 0;
            try
            {
                PhysicalAddress physicalAddress = new PhysicalAddress(physicalId.MacId);
                if (eventMessage == ShicpCallbackMessage.ResponseReceived)
                {
                    // A response whose IP address key cannot be read raises no event.
                    result = NativeMethods.GetPayload(ShicpDiscoverResponseKey.KeyIpAddress, id, out ipAddress, false);
                    if (result == HicpResult.Success)
                    {
                        result = NativeMethods.GetPayload(ShicpDiscoverResponseKey.KeyShicp, id, out shicpKeyValue);
                        // A missing SHICP key is accepted and treated as a plain HICP device.
                        if ((result == HicpResult.Success) || (result == HicpResult.KeyNotFoundError))
                        {
                            // For example, a key found with value 1 gives a ShicpModule, while a
                            // value of 0 or a missing key gives an HicpModule.
                            if ((shicpKeyValue != NotShicp) && (result != HicpResult.KeyNotFoundError))
                            {
                                module = new ShicpModule(this, id);
                            }
                            else
                            {
                                module = new HicpModule(this, id);
                            }
                            // The cast carries the native message's numeric value over to
                            // ResponseMessage.
                            this.OnResponseReceived(new ResponseModuleDetectedEventArgs(physicalAddress, (ResponseMessage)eventMessage, module));
                        }
                    }
                }
                else
                {
                    // Non-response messages carry only the sender's physical address and the
                    // message kind, with no module.
                    this.OnResponseReceived(new ResponseEventArgs(physicalAddress, (ResponseMessage)eventMessage));
                }
            }
            catch (ArgumentOutOfRangeException)
            {
            }
            catch (HicpException)
            {
            }
        }

        internal HicpResult StartScan(IntPtr userValue)
        {
            return NativeMethods.ShicpSendDiscover(userValue);
        }

        internal HicpResult MassRestart()
        {
            return NativeMethods.ShicpSendMassRestart();
        }

        internal HicpStartStopResult Start()
        {
            return NativeMethods.HicpStart();
        }

        internal HicpStartStopResult Stop()
        {
            return NativeMethods.HicpStop();
        }

    }
}
