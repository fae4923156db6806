/*
 * Holds one module's discovery reply in native field order. Each value is followed by an fRec flag
 * that tells whether that value was received, so a value is meaningful only when its flag is set.
 * The strings arrive as pointers to ANSI strings. The MAC ID is an embedded HicpMacId of six
 * inline bytes. The bool fields use the default 4-byte BOOL marshalling.
 */
using System;
using System.Runtime.InteropServices;
using System.Net.NetworkInformation;



namespace Torrelio.Net.Hicp
{
    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    internal struct HicpModuleScanResponse
    {
        public byte bProtVerHigh;
        public byte bProtVerLow;
        public bool fRecProtVer;
        [MarshalAs(UnmanagedType.LPStr)]
        public string abFbType;
        public bool fRecFbType;
        public byte bModVerHigh;
        public byte bModVerLow;
        public UInt16 iModBuild;
        public bool fRecModVer;
        public HicpMacId abMacId;
        public bool fRecMacId;
        public UInt32 lIpNumber;
        public bool fRecIpNumber;
        public UInt32 lSubnetMask;
        public bool fRecSubnetMask;
        public UInt32 lDefGw;
        public bool fRecDefGw;
        public byte bDhcpState;
        public bool fRecDhcpState;
        public byte bPswdState;
        public bool fRecPswdState;
        [MarshalAs(UnmanagedType.LPStr)]
        public string abHostName;
        public bool fRecHostName;
        public UInt32 lDNS1;
        public bool fRecDNS1;
        public UInt32 lDNS2;
        public bool fRecDNS2;
        public byte abSeed;
        public bool fRecSeed;
        public byte bKernelVerHigh;
        public byte bKernelVerLow;
        public UInt16 iKernelBuild;
        public bool fRecKernelVer;
    }
}
