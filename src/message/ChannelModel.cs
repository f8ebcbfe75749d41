// The channel model's enums (protobuf), as the PT messages use them.
namespace protobuf.channel.model
{
    public enum UserAlarmStatus
    {
        NMLauncher = 0,
        MDWARNING = 1,
        MDALARM = 2,
        PANIC = 3
    }

    /// <summary>
    /// Its members carry the same names and values, 0 to 3, as UserAlarmStatus, so a value cast
    /// between the two keeps its name.
    /// </summary>
    public enum WorkerStatus
    {
        NMLauncher = 0,
        MDWARNING = 1,
        MDALARM = 2,
        PANIC = 3
    }

    /// <summary>
    /// Numbering starts at 1, so the default value 0 matches none of these members.
    /// </summary>
    public enum WorkerDownPhase
    {
        PRE = 1,
        HEL = 2,
        PANIC = 3
    }

    public enum InstrumentAlarmStatus
    {
        NORMAL = 0,
        FAULT = 1
    }

    public enum SensorDetectionMode
    {
        Normal = 0
    }
}
