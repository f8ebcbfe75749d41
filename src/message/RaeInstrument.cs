// The instrument records (protobuf-net contracts), with the members the library uses.
using System.Collections.Generic;
using ProtoBuf;

namespace message.raeinstrument
{
    /// <summary>
    /// Because INACTIVE is 0, a new record's device_active is INACTIVE until it is set.
    /// </summary>
    public enum DeviceActive
    {
        INACTIVE = 0,
        ACTIVE = 1
    }

    /// <summary>
    /// There is no member for 0, so a device_update that is never set holds 0, which matches no
    /// name.
    /// </summary>
    public enum DeviceUpdate
    {
        UPDATE = 1
    }

    /// <summary>
    /// Flags of a device's status word: faults, battery and monitor alarm in the low byte. The high
    /// byte holds the alarm value (masked by DEVICE_STATUS_UNKNOWN) and the multiple-alarm flag,
    /// compared once shifted down.
    /// </summary>
    public enum DeviceAlarmStatus
    {
        /// <summary>
        /// The six low flags take one bit each, from 0x01 to 0x20, and can be combined: pump error
        /// with battery low gives 0x02 | 0x10 = 0x12.
        /// </summary>
        DEVICE_STATUS_COMMUNICATION_FAILED = 0x01,
        DEVICE_STATUS_PUMP_ERROR = 0x02,
        DEVICE_STATUS_TECH_ERROR = 0x04,
        DEVICE_STATUS_EXPIRED = 0x08,
        DEVICE_STATUS_BATTERY_LOW = 0x10,
        DEVICE_STATUS_MONITOR_ALARM = 0x20,
        /// <summary>
        /// 0x7F sets all seven bits below 0x80, so as a flag it overlaps every flag above it. As a
        /// mask it keeps the low seven bits: a shifted byte 0x83 masked with 0x7F gives 3, and the
        /// same byte masked with 0x80 shows the multiple-alarm bit set.
        /// </summary>
        DEVICE_STATUS_UNKNOWN = 0x7F,
        DEVICE_STATUS_MULTIPLE_ALARM = 0x80
    }

    /// <summary>
    /// A sensor's alarm state, under the controller's names and the user status names alike.
    /// </summary>
    public enum SensorAlarmStatus
    {
        /// <summary>
        /// Several names share a value: HighValue and SENSOR_STATUS_HI are both 0x43, STELValue and
        /// SENSOR_STATUS_STEL 0x46, TELValue and SENSOR_STATUS_TWA 0x47. Enum.ToString on such a
        /// value can give either name, but comparing values works with both.
        /// </summary>
        SENSOR_STATUS_INIT = 0x00,
        /// <summary>
        /// These are whole codes, not bit flags: 0x41 | 0x42 gives 0x43, which is already
        /// HighValue.
        /// </summary>
        SensorFault = 0x3F,
        SENSOR_STATUS_OVER = 0x41,
        SENSOR_STATUS_HIHI = 0x42,
        SENSOR_STATUS_HI = 0x43,
        HighValue = 0x43,
        LowValue = 0x44,
        SENSOR_STATUS_STEL = 0x46,
        STELValue = 0x46,
        SENSOR_STATUS_TWA = 0x47,
        TELValue = 0x47,
        SENSOR_STATUS_BATTERY = 0x48,
        SENSOR_STATUS_EXPIRED = 0x49,
        SENSOR_STATUS_ZERO = 0x4A
    }

    /// <summary>
    /// The parts are declared uint despite the u8 names; nothing here keeps them within 0–255.
    /// </summary>
    [ProtoContract]
    public class Firmware_Version
    {
        [ProtoMember(1)]
        public uint u8_Major { get; set; }

        [ProtoMember(2)]
        public uint u8_Minor { get; set; }

        [ProtoMember(3)]
        public uint u8_Patch { get; set; }
    }

    [ProtoContract]
    public class GpsData
    {
        [ProtoMember(1)]
        public float lat { get; set; }

        [ProtoMember(2)]
        public float lng { get; set; }
    }

    [ProtoContract]
    public class RadioData
    {
        [ProtoMember(1)]
        public int channel_id { get; set; }

        [ProtoMember(2)]
        public int radio_id { get; set; }

        [ProtoMember(3)]
        public int rf_signal { get; set; }

        [ProtoMember(4)]
        public string serial_number { get; set; }
    }

    [ProtoContract]
    public class ZigbeeData
    {
        [ProtoMember(1)]
        public int signal { get; set; }

        [ProtoMember(2)]
        public int parent_id { get; set; }
    }

    [ProtoContract]
    public class InstrumentCommonInfo
    {
        [ProtoMember(1)]
        public string serial_number { get; set; }

        [ProtoMember(2)]
        public string product_name { get; set; }

        [ProtoMember(3)]
        public uint product_id { get; set; }

        [ProtoMember(4)]
        public int product_type { get; set; }

        [ProtoMember(5)]
        public bool is_from_app { get; set; }

        [ProtoMember(6)]
        public Firmware_Version firmware_version { get; set; }

        [ProtoMember(7)]
        public uint sensor_version { get; set; }
    }

    [ProtoContract]
    public class InstrumentRealtimeBaiscInfo
    {
        [ProtoMember(1)]
        public bool is_active { get; set; }

        [ProtoMember(2)]
        public int data_interval { get; set; }

        [ProtoMember(3)]
        public DeviceActive device_active { get; set; }

        [ProtoMember(4)]
        public int from_protocol { get; set; }

        [ProtoMember(5)]
        public DeviceUpdate device_update { get; set; }

        [ProtoMember(6)]
        public int worn_status { get; set; }
    }

    [ProtoContract]
    public class SensorCommonInfo
    {
        [ProtoMember(1)]
        public int sensor_id { get; set; }

        [ProtoMember(2)]
        public string sensor_name { get; set; }

        [ProtoMember(3)]
        public int unit_id { get; set; }

        [ProtoMember(4)]
        public string unit_name { get; set; }

        [ProtoMember(5)]
        public int decimal_point { get; set; }
    }

    [ProtoContract]
    public class SensorLimit
    {
        [ProtoMember(1)]
        public string name { get; set; }

        [ProtoMember(2)]
        public float limit_value { get; set; }
    }

    [ProtoContract]
    public class SensorLimitInfo
    {
        /// <summary>
        /// One bit per limit kind, combined in limit_mask: a sensor with low, high and STEL limits
        /// has 0x01 | 0x02 | 0x08 = 0x0B.
        /// </summary>
        public enum LimitMaskBitMask
        {
            Limit_HasLowLimit = 0x01,
            Limit_HasHighLimit = 0x02,
            Limit_HasOverLimit = 0x04,
            Limit_HasSTELLimit = 0x08,
            Limit_HasTWALimit = 0x10,
            Limit_HasLowLowLimit = 0x20,
            Limit_HasHighHighLimit = 0x40,
            Limit_HasZeroScaleLimit = 0x80
        }

        [ProtoMember(1)]
        public int limit_mask { get; set; }

        /// <summary>
        /// Starts empty, not null, so limits can be added without a check.
        /// </summary>
        [ProtoMember(2)]
        public List<SensorLimit> limit_value { get; set; } = new List<SensorLimit>();
    }

    [ProtoContract]
    public class SensorRecordInfo
    {
        [ProtoMember(1)]
        public SensorCommonInfo common_info { get; set; }

        [ProtoMember(2)]
        public uint sensor_alarm_status { get; set; }

        [ProtoMember(3)]
        public uint sensor_detection_mode { get; set; }

        [ProtoMember(4)]
        public float reading { get; set; }

        [ProtoMember(5)]
        public int voc_gas_index { get; set; }

        [ProtoMember(6)]
        public SensorLimitInfo limit_info { get; set; }
    }

    [ProtoContract]
    public class InstrumentRecordInfo
    {
        /// <summary>
        /// Bits that can be combined: battery percent and Zigbee give 0x01 | 0x04 = 0x05.
        /// </summary>
        public enum HardwareInfoBitMask
        {
            Hardware_HasBatteryPercent = 0x01,
            Hardware_HasGPS = 0x02,
            Hardware_HasZigbee = 0x04
        }

        /// <summary>
        /// These four bits have the same values, 0x01 to 0x08, as the first four DeviceAlarmStatus
        /// flags, so a value keeps its bits when cast from one enum to the other.
        /// </summary>
        public enum FaultStatusBitMask
        {
            Instrument_Fault_CommunicationError = 0x01,
            Instrument_Fault_PumpError = 0x02,
            Instrument_Fault_SensorError = 0x04,
            Instrument_Fault_SensorExpired = 0x08
        }

        public enum AlarmBitMask
        {
            /// <summary>
            /// DeviceAlarmStatus puts battery low at 0x10, so moving this bit there takes a shift
            /// of four (0x01 &lt;&lt; 4 = 0x10), not a plain cast.
            /// </summary>
            Instrument_Alarm_BatteryLow = 0x01
        }

        /// <summary>
        /// Wraps a single uint, so fault_status_array can carry its fault words as a list of
        /// messages.
        /// </summary>
        [ProtoContract]
        public class FaultStatus
        {
            [ProtoMember(1)]
            public uint fault_status { get; set; }
        }

        [ProtoMember(1)]
        public long gmt_timestamp { get; set; }

        [ProtoMember(2)]
        public uint instrument_fault_status { get; set; }

        [ProtoMember(3)]
        public uint power_type { get; set; }

        [ProtoMember(4)]
        public uint instrument_alarm_status { get; set; }

        [ProtoMember(5)]
        public uint hardware_info { get; set; }

        [ProtoMember(6)]
        public int battery_percent { get; set; }

        [ProtoMember(7)]
        public uint app_alarm { get; set; }

        [ProtoMember(8)]
        public string user_label2 { get; set; }

        [ProtoMember(9)]
        public RadioData radio_data { get; set; }

        [ProtoMember(10)]
        public GpsData gps_data { get; set; }

        [ProtoMember(11)]
        public ZigbeeData zigbee_data { get; set; }

        [ProtoMember(12)]
        public List<FaultStatus> fault_status_array { get; set; } = new List<FaultStatus>();

        [ProtoMember(13)]
        public List<SensorRecordInfo> sensor_record_info { get; set; } = new List<SensorRecordInfo>();
    }

    /// <summary>
    /// All three parts are left null until set. The example's Send reads common_info.serial_number
    /// and basic_info.device_active from every record, so a record missing either part throws
    /// there.
    /// </summary>
    [ProtoContract]
    public class InstrumentRealtimeInfo
    {
        [ProtoMember(1)]
        public InstrumentCommonInfo common_info { get; set; }

        [ProtoMember(2)]
        public InstrumentRealtimeBaiscInfo basic_info { get; set; }

        [ProtoMember(3)]
        public InstrumentRecordInfo record_info { get; set; }
    }
}
