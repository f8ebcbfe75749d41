/*
 * Assigns fixed numeric codes to values that can be queried, such as labels, scale limits, alarm
 * levels and sensor details.
 */
namespace Device
{
    public enum QueryCode
    {
        SerialNumber = 1,
        SystemLabel = 2,
        SystemProductName = 3,
        /// <summary>
        /// Codes skip numbers (3 jumps to 6, 7 to 39), so casting an arbitrary integer may give a
        /// value with no named member.
        /// </summary>
        FullScale = 6,
        ZeroScale = 7,
        Alarm1Level = 39,
        Alarm2Level = 40,
        Alarm3Level = 41,
        STELLevel = 42,
        LTELLevel = 43,
        RateLevel = 44,
        GasName = 102,
        ChannelTagName = 103,
        GasUnit = 104,
        PeakReading = 105,
        CalibrationInterval = 106,
        CalibrationDue = 107,
        InstrumentInformation = 121,
        InstrumentName = 122,
        DeviceSerialNumber = 123,
        DeviceEUID = 124,
        ProtocolVersion = 125,
        SensorCount = 126,
        EnabledSensorMask = 127,
        DutyCycle = 128,
        DioActiveMask = 129,
        SensorInformation = 130,
        LowlowLevel = 131,
        OverRangeLevel = 132,
        TWALevel = 134
    }
}
