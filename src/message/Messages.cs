// The project's message contracts (protobuf-net), with the members the library uses.
using System.Collections.Generic;
using ProtoBuf;

namespace message
{
    /// <summary>
    /// IPT_system, equal to 1, is the only member, so the default value 0 matches no name.
    /// </summary>
    public enum InstrumentProtocolType
    {
        IPT_system = 1
    }

    /// <summary>
    /// Each type number sits in the upper 16 bits and leaves the low half zero: IT_MULTIRAE is
    /// 0x00040000, that is 4 &lt;&lt; 16.
    /// </summary>
    public enum PrisarenInstrumentType : uint
    {
        IT_LAM_OEM = 0x00010000,
        IT_RIGRAT_DIFF = 0x00020000,
        IT_RIGRAT_PUMP = 0x00030000,
        IT_MULTIRAE = 0x00040000,
        IT_RAEPOINT_FIXED = 0x00050000,
        IT_RAEPOINT_REMOTE = 0x00060000
    }
}

namespace message.common
{
    /// <summary>
    /// These contracts have no members, so an instance serializes to an empty message.
    /// </summary>
    [ProtoContract]
    public class CommonResponse
    {
    }
}

namespace message.communication
{
    [ProtoContract]
    public class AddmessagePost
    {
    }

    [ProtoContract]
    public class NewModbusConfig
    {
    }

    [ProtoContract]
    public class RTUSetting
    {
    }
}

namespace message.realtime
{
    using message.raeinstrument;

    [ProtoContract]
    public class BatchUpdateInstrumentRealtimeInfo
    {
        /// <summary>
        /// The list starts empty rather than null, so callers can AddRange into it at once, as the
        /// example's Send does.
        /// </summary>
        [ProtoMember(1)]
        public List<InstrumentRealtimeInfo> realtime_info { get; set; } = new List<InstrumentRealtimeInfo>();
    }
}

namespace message.model.user
{
    using message.raeinstrument;

    [ProtoContract]
    public class UserPosition
    {
        [ProtoMember(1)]
        public GpsData gps_data { get; set; }
    }

    [ProtoContract]
    public class UserStatus
    {
        /// <summary>
        /// A ProtoMember number is the field's tag on the wire and is unique within its class;
        /// renumbering a tag changes how existing messages are read.
        /// </summary>
        [ProtoMember(1)]
        public string user_account { get; set; }

        [ProtoMember(2)]
        public string phone_id { get; set; }

        [ProtoMember(3)]
        public long gmt_update_time { get; set; }

        [ProtoMember(4)]
        public uint user_alarm_status { get; set; }

        [ProtoMember(5)]
        public uint worker_status { get; set; }

        [ProtoMember(6)]
        public UserPosition user_position { get; set; }

        /// <summary>
        /// Also created empty, so a new UserStatus has a list ready to fill.
        /// </summary>
        [ProtoMember(7)]
        public List<InstrumentRealtimeInfo> instrument_info_array { get; set; } = new List<InstrumentRealtimeInfo>();
    }
}

namespace message.operation.usermng
{
    using message.model.user;

    [ProtoContract]
    public class UpdateRealtimeUserStatus
    {
        [ProtoMember(1)]
        public UserStatus user_status { get; set; }
    }

    [ProtoContract]
    public class UpdateRealtimeUserStatusResponse
    {
    }
}
