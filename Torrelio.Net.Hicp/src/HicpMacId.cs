/*
 * Wraps a MAC address as exactly six inline bytes, which ShicpModule turns into a PhysicalAddress.
 */
using System;
using System.Runtime.InteropServices;

namespace Torrelio.Net.Hicp
{
    [StructLayout(LayoutKind.Sequential)]
    [Serializable]
    internal struct HicpMacId
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6, ArraySubType = UnmanagedType.U1)]
        public byte[] MacId;      
    }
}
