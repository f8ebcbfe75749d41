namespace Device
{
    /// <summary>
    /// RFD = 0 is remote device,
    /// FFD = 1 is base device.
    /// </summary>
    public enum ModemType
    {
        /// <summary>
        /// The summary maps 0 to the remote device and 1 to the base device; keep these values
        /// fixed.
        /// </summary>
        RFD = 0,
        FFD = 1
    }
}
