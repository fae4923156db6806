using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace Torrelio.Net.Hicp
{
    /// <summary>
    /// The native HICP library ("hicp": hicp.dll on Windows, libhicp.so elsewhere) and thin typed
    /// wrappers over its calls. Every call returns a HicpResult unless said otherwise.
    /// </summary>
    internal static class NativeMethods
    {
        private const string LibraryName = "hicp";

        /// <summary>
        /// Called by the native library's receive thread for each reply of a device.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void ShicpEventCallback(ShicpCallbackMessage eventMessage, UIntPtr moduleId, ref HicpMacId physicalId, ushort errorCode, IntPtr userValue);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern HicpResult ShicpRegisterCallBack(ShicpEventCallback callback);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern HicpStartStopResult HicpStart();

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern HicpStartStopResult HicpStop();

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern HicpResult HicpGetNumberOfNics(out uint count);

        /// <summary>
        /// Gives the adapter's IPv4 address in host order, its MAC and its description.
        /// </summary>
        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern HicpResult HicpGetNicInfo(uint index, out uint ipAddress, out HicpMacId macId, StringBuilder description, int descriptionLength);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern bool HicpSetNetworkDevice(uint slot, string ipAddress);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern HicpResult ShicpSendDiscover(IntPtr userValue);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern HicpResult ShicpSendMassRestart();

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern HicpResult ShicpGetModuleMac(UIntPtr moduleId, out HicpMacId macId);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern HicpResult ShicpSendWink(UIntPtr moduleId, ShicpWinkMode mode, ref ShicpRequest request);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern HicpResult ShicpSendRestart(UIntPtr moduleId, ShicpRestartMode mode, ref ShicpRequest request);

        /// <summary>
        /// Starts an empty configure request for the module; SetPayload fills it and
        /// ShicpSendConfigure sends it.
        /// </summary>
        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern HicpResult ShicpCreateConfigureRequest(UIntPtr moduleId);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern HicpResult ShicpSendConfigure(ref ShicpRequest request);

        /// <summary>
        /// Asks every SHICP module to answer; the timeout in seconds goes with the request.
        /// </summary>
        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern HicpResult ShicpSendPing(uint timeoutSeconds);

        /// <summary>
        /// Sends a configure request to a legacy HICP module, addressed by its MAC.
        /// </summary>
        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern HicpResult HicpSendConfigure(ref HicpConfigureRequest request);

        /// <summary>
        /// Makes a legacy HICP module wink, addressed by its MAC; such a module does not answer.
        /// </summary>
        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern HicpResult HicpSendWink(ref HicpMacId macId, string password);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern HicpResult ShicpSetPayloadUInt32(ShicpConfigureRequestKey key, uint value);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern HicpResult ShicpSetPayloadByte(ShicpConfigureRequestKey key, byte value);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern HicpResult ShicpSetPayloadString(ShicpConfigureRequestKey key, string value);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern HicpResult ShicpGetPayloadUInt32(ShicpDiscoverResponseKey key, uint moduleId, out uint value, bool hostOrder);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern HicpResult ShicpGetPayloadByte(ShicpDiscoverResponseKey key, uint moduleId, out byte value);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern HicpResult ShicpGetPayloadBytes(ShicpDiscoverResponseKey key, uint moduleId, [Out] byte[] buffer, int capacity, out int count);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern HicpResult ShicpGetPayloadString(ShicpDiscoverResponseKey key, uint moduleId, StringBuilder buffer, int capacity);

        /// <summary>
        /// Adds a 4-byte value in host order (an address or a number) to the configure request.
        /// </summary>
        internal static HicpResult SetPayload(ShicpConfigureRequestKey key, uint value)
            => ShicpSetPayloadUInt32(key, value);

        /// <summary>
        /// Adds a byte to the configure request.
        /// </summary>
        internal static HicpResult SetPayload(ShicpConfigureRequestKey key, byte value)
            => ShicpSetPayloadByte(key, value);

        /// <summary>
        /// Adds a string to the configure request.
        /// </summary>
        internal static HicpResult SetPayload(ShicpConfigureRequestKey key, string value)
            => ShicpSetPayloadString(key, value ?? string.Empty);

        /// <summary>
        /// Reads a 4-byte value of a module's last reply; with hostOrder false it is given as
        /// stored on the wire (network order).
        /// </summary>
        internal static HicpResult GetPayload(ShicpDiscoverResponseKey key, uint moduleId, out uint value, bool hostOrder)
            => ShicpGetPayloadUInt32(key, moduleId, out value, hostOrder);

        /// <summary>
        /// Reads a byte of a module's last reply.
        /// </summary>
        internal static HicpResult GetPayload(ShicpDiscoverResponseKey key, uint moduleId, out byte value)
            => ShicpGetPayloadByte(key, moduleId, out value);

        /// <summary>
        /// Reads a list of bytes of a module's last reply.
        /// </summary>
        internal static HicpResult GetPayload(ShicpDiscoverResponseKey key, uint moduleId, out IList<byte> value)
        {
            var buffer = new byte[256];
            var result = ShicpGetPayloadBytes(key, moduleId, buffer, buffer.Length, out var count);
            value = buffer.Take(result == HicpResult.Success ? count : 0).ToList();
            return result;
        }

        /// <summary>
        /// Reads a string of a module's last reply; a string of maxLength characters or more gives
        /// TooLongStringError.
        /// </summary>
        internal static HicpResult GetPayload(ShicpDiscoverResponseKey key, uint moduleId, int maxLength, out string value)
        {
            var buffer = new StringBuilder(maxLength);
            var result = ShicpGetPayloadString(key, moduleId, buffer, maxLength);
            value = result == HicpResult.Success ? buffer.ToString() : string.Empty;
            return result;
        }
    }
}
