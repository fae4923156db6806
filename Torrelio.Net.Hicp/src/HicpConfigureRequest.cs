/*
 * Lays out a configuration request for passing to native code in field order. The MAC ID is stored
 * inline as six bytes. The passwords and host name are passed as pointers to ANSI strings. The
 * addresses are 32-bit numbers. The bool field uses the default struct marshalling for bool, a
 * 4-byte Win32 BOOL.
 */
using System;
using System.Runtime.InteropServices;

namespace Torrelio.Net.Hicp
{
    [Serializable()]
    [StructLayout(LayoutKind.Sequential)]
    internal struct HicpConfigureRequest
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6, ArraySubType = UnmanagedType.I1)]
        public byte[] abMacId;

        [MarshalAs(UnmanagedType.LPStr)]
        public string abPassword;

        public bool fSetNewPassword;

        [MarshalAs(UnmanagedType.LPStr)]
        public string abNewPassword;

        public UInt32 lIpNumber;

        public UInt32 lSubnetMask;

        public UInt32 lDefGw;

        public byte bDhcpState;

        [MarshalAs(UnmanagedType.LPStr)]
        public string abHostName;

        public UInt32 lDNS1;

        public UInt32 lDNS2;
    }
}
