namespace Device
{
    /// <summary>
    /// Status 1 to 7 show true when alarm.
    /// No. 8 true means the model is multi meshnet, false(0) means it is wireless.
    /// No. 9 true means the channel is enabled or not. false(0) means fault.
    /// No. 10 true means the device is online.
    /// No. 11 true means fault or calibration aleart.
    /// No. 12 true means alarm or fault is acknowledged.
    /// </summary>
    public enum StatusID
    {
        /// <summary>
        /// Values start at 1 and follow the status numbering in the summary, so renumbering changes
        /// which flag each status means.
        /// </summary>
        TWA_Alarm = 1,
        STEL_Alarm = 2,
        Alarm1 = 3,
        Alarm2 = 4,
        Alarm3 = 5,
        Inhibit = 6,
        Fault = 7,
        /// <summary>
        /// Per the summary, true means multi meshnet and false means wireless.
        /// </summary>
        ChannelType = 8,
        ChannelEnable = 9,
        /// <summary>
        /// Per the summary, true means the device is online.
        /// </summary>
        ChannelOnline = 10,
        Warning = 11,
        Acknowledged = 12
    }
}
