namespace Torrelio.Net.At
{
    /// <summary>
    /// Represents the radios that may be enabled or disabled.
    /// </summary>
    public enum AtRadioMode
    {
        /// <summary>
        /// Both the Bluetooth radio and the WLAN radio are disabled
        /// </summary>
        AllOff = 0,

        /// <summary>
        /// The Bluetooth radio is enabled, the WLAN radio is disabled.
        /// </summary>
        BluetoothEnabled = 1,

        /// <summary>
        /// The WLAN rafio is enabled, the Bluetooth radio is disabled.
        /// </summary>
        WlanEnabled = 2,

        /// <summary>
        /// Both the Bluetooth radio and the WLAN radio are enabled.
        /// </summary>
        WlanAndBluetoothEnabled = 3,
    }
}
