namespace Device
{
    /// <summary>
    /// Follow coils = True
    /// Follow inputstatus = False
    /// Follow holdingRgister = False (mentioned as none groupping register map)
    /// Follow inputRegister = True (mentioned as groupping register map)
    /// </summary>
    public enum RegisterAddress
    {
        /// <summary>
        /// Each block is a start and end pair; with an inclusive end, SystemSummary covers 1024 to
        /// 1071, or 48 registers.
        /// </summary>
        SystemSummary = 1024,

        SystemSummaryEnd = 1071,

        ChannelStatus = 1072,

        ChannelStatusEnd = 2239,

        SystemStatus = 900,

        SystemStatusEnd = 906,

        /// <summary>
        /// Values repeat across blocks, such as 1000 here and at CommandPoll, so a value alone does
        /// not tell which block it came from.
        /// </summary>
        IntegerSignal = 1000,

        IntegerSignalEnd = 2032,

        Animation = 3000,

        AnimationEnd = 4032,

        FloatSignal = 5000,

        FloatSignalEnd = 7065,

        WirelessStatus = 8100,

        WirelessStatusEnd = 9389,

        /// <summary>
        /// QueryPoll starts at zero and is the default value of this enum.
        /// </summary>
        QueryPoll = 0,

        QueryPollEnd = 35,

        CommandPoll = 1000,

        CommandPollEnd = 1005
    }
}
