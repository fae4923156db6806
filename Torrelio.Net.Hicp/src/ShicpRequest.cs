/*
 * Per-request parameters for the native wink, restart and configure calls. Under
 * ThrowOnUnmappableChar, a password character with no ANSI mapping throws during marshalling.
 */
using System;
using System.Runtime.InteropServices;

namespace Torrelio.Net.Hicp
{
    [Serializable()]
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    [BestFitMapping(false, ThrowOnUnmappableChar = true)]
    internal struct ShicpRequest
    {
        [MarshalAs(UnmanagedType.LPStr)]
        public string myPassword;

        public UInt32 myRequestTimeOut;

        public IntPtr myUserValue;
    }
}
