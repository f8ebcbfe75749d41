/*
 * Models one channel of a polled Modbus device. The constructor derives the channel's register
 * addresses from its index. QueryDeviceInformation reads the channel's identity and capability
 * words as a batch of QueryItem requests sent through TPPLMW.QueryPolls. Properties change only
 * when every item in the batch returns a response whose first data word is zero, so a partial
 * failure leaves the earlier values in place. A successful query rebuilds SensorList with
 * SensorCount fresh Sensor objects and clears DeviceChanged. Channels typed mA take a shorter path
 * that reads only a tag name and fills the rest with fixed values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.ComponentModel;
using Modbus.Device;
using System.Threading;
using com.honeywell.guardian.applicationlogger;

using message.raeinstrument;


namespace Device
{
    /// <summary>
    /// Index is set once at construction and fixes the register addresses. Properties with private
    /// setters change only through the query methods below; the public ones are left for other code
    /// to set.
    /// </summary>
    public class MeshDevice
    {
        #region Properties

        [Description("QueryCode.InstrumentName")]
        public string Name { get; private set; }

        [Description("QueryCode.DeviceSerialNumber")]
        public string SerialNumber { get; set; }

        [Description("QueryCode.ProtocolVersion for sensor")]
        public ushort SensorVersion { get; private set; }

        [Description("QueryCode.DutyCycle")]
        public ushort DutyCycle { get; private set; }

        [Description("QueryCode.DeviceEUID:Wireless node's EUID (last 2 byte)")]
        public ushort EUID { get; private set; }

        [Description("QueryCode.SensorCount")]
        public ushort SensorCount { get; set; }

        [Description("QueryCode.EnabledSensorMask")]
        public ushort SensorMask { get; private set; }

        [Description("QueryCode.InstrumentInformation")]
        public ushort DeviceProperty { get; private set; }

        /// <summary>
        /// Bit 0 of DeviceProperty. With DeviceProperty 0x0019, bits 0, 3 and 4 are set, so this is
        /// true, HaveGPS is false, ModemType is FFD and PowerSaving is true.
        /// </summary>
        public bool IsWirelessRelay
        {
            get
            {
                return (DeviceProperty & 0x01) == 0x01;
            }
        }

        public bool HaveGPS
        {
            get
            {
                return (DeviceProperty & 0x02) == 0x02;
            }
        }

        public ModemType ModemType
        {
            get
            {
                // A clear bit 3 (0x08) means RFD and a set one FFD. A DeviceProperty of 0, as on a
                // new instance, reads as RFD.
                if ((DeviceProperty & 0x08) != 0x08)
                {
                    return ModemType.RFD;
                }

                return ModemType.FFD;
            }
        }

        public bool PowerSaving
        {
            get
            {
                return (DeviceProperty & 0x10) == 0x10;

            }
        }

        public bool EnabledDIO
        {
            get
            {
                return (DeviceProperty & 0x20) == 0x20;
            }
        }

        /// <summary>
        /// Assembled high byte first from bytes 2 to 5 of the instrument-information reply, or set
        /// to 0x00020000 by the mA query.
        /// </summary>
        public UInt32 DeviceID { get; private set; }

        public MeshDeviceType DeviceType { get; set; }

        /// <summary>
        /// major.minor.patch
        /// </summary>
        public Firmware_Version FirmwareVersion { get; private set; }

        [Description("QueryCode.DioActiveMask")]
        public ushort DioActiveMask { get; private set; }

        public List<Sensor> SensorList { get; set; }

        /// <summary>
        /// Error code defined by Channel Errror Code
        /// 
        /// </summary>
        [Description("Device Error")]
        public ushort Status { get; set; }

        /// <summary>
        /// Device power
        /// </summary>
        [Description("Device Power")]
        public ushort Power { get; set; }

        public ushort ParentAddress { get; set; }

        public float GpsX { get; set; }

        public float GpsY { get; set; }

        public ushort DioStatus { get; set; }

        public ushort RcmSignal { get; set; }

        public ushort CfgSetCount { get; set; }

        public Dictionary<StatusID, bool> ChannelStatus { get; set; }

        public byte Index { get; set; }

        /// <summary>
        /// true if the sensor list needs to be queried 
        /// </summary>
        public bool DeviceChanged { get; set; }

        /// <summary>
        /// true when any device data has been updated and good for sending back
        /// </summary>
        public bool DataReady { get; set; }

        public ChannelRegister Register { get; private set; }

        public DateTime LastUpdateTime { get; set; }

        #endregion

        #region Constructor

        public MeshDevice(byte index)
        {
            this.Index = index;

            this.ChannelStatus = new Dictionary<StatusID, bool>();
            this.SensorList = new List<Sensor>();

            this.Register = new ChannelRegister();

            // DeviceChanged stays true until a query succeeds in full; within this class only the
            // query methods clear it.
            DeviceChanged = true;
            DataReady = false;

            Name = string.Empty;
            SerialNumber = string.Empty;

            CfgSetCount = 0xFFFF;

            // Every channel gets a status block 0x10 registers apart, counting Index 1 as the
            // first channel: index 1 uses the base, index 2 the base plus 16.
            Register.ChannelStatus = (ushort)(RegisterAddress.ChannelStatus + 0x10 * (Index - 1));

            // Channels 1 to 8 use consecutive offsets from the RegisterAddress bases, with two
            // registers per float and a WirelessStatus of 0. For index 3, IntegerSignal and
            // Animation are their base plus 2 and FloatSignal is its base plus 4. Channel 9 onward
            // uses a second block: for index 10, IntegerSignal is 1024, FloatSignal 5048,
            // Animation 3024 and WirelessStatus the base plus 0x14.
            if (Index <= 8)
            {
                Register.IntegerSignal = (ushort)(RegisterAddress.IntegerSignal + (Index - 1));
                Register.FloatSignal = (ushort)(RegisterAddress.FloatSignal + 2 * (Index - 1));
                Register.Animation = (ushort)(RegisterAddress.Animation + (Index - 1));
                Register.WirelessStatus = 0;
            }
            else
            {
                Register.IntegerSignal = (ushort)(1008 + 0x10 * (Index - 9));
                Register.FloatSignal = (ushort)(5016 + 32 * (Index - 9));
                Register.Animation = (ushort)(3008 + 16 * (Index - 9));
                Register.WirelessStatus = (ushort)(RegisterAddress.WirelessStatus + 0x014 * (Index - 9));
            }
        }

        #endregion

        #region Method
        /// <summary>
        /// Reads nine items for this channel in one batch and decodes each by its DataType. Strings
        /// are big-endian UTF-16 taken after the first five frame bytes, ushorts are the second
        /// data word, and byte lists are the frame bytes after the first five. Returns false with
        /// nothing changed when the master is null, QueryPolls fails, or any item has no response
        /// or a non-zero first data word. mA channels branch off before the null check, which
        /// QueryInformation_mA repeats.
        /// </summary>
        public bool QueryDeviceInformation(ModbusMaster modbusMaster, byte slaveAddress, CancellationTokenSource cancelToken)
        {
            if (DeviceType == MeshDeviceType.mA)
            {
                return QueryInformation_mA(modbusMaster, slaveAddress, cancelToken);
            }
            if (modbusMaster == null)
            {
                return false;
            }
            // The position of each item is the data index read back below, from 0 for Name to 8
            // for DioActiveMask. Adding or reordering items means updating those assignments too.
            QueryItem[] queryArray = new QueryItem[]{
                new QueryItem{Channel = this.Index,
                    DataType = typeof(string),                      Code = QueryCode.InstrumentName,
                    PointsToQuery = 32},

                new QueryItem{Channel = this.Index,
                    DataType = typeof(string),                      Code = QueryCode.DeviceSerialNumber,
                    PointsToQuery = 32},

                new QueryItem{Channel = this.Index,
                    DataType = typeof(ushort),                      Code = QueryCode.ProtocolVersion,
                    PointsToQuery = 2},

                new QueryItem{Channel = this.Index,
                    DataType = typeof(ushort),                      Code = QueryCode.DutyCycle,
                    PointsToQuery = 0x002},

                new QueryItem{Channel = this.Index,
                    DataType = typeof(ushort),                      Code = QueryCode.DeviceEUID,
                    PointsToQuery = 0x002 },

                new QueryItem{Channel = this.Index,
                    DataType = typeof(ushort),                      Code = QueryCode.SensorCount,
                    PointsToQuery = 0x002},

                new QueryItem{Channel = this.Index,
                    DataType = typeof(ushort),                      Code = QueryCode.EnabledSensorMask,
                    PointsToQuery = 0x002 },

                new QueryItem{Channel = this.Index,
                    DataType = typeof(List<byte>),                  Code = QueryCode.InstrumentInformation,
                    PointsToQuery = 12 },

                new QueryItem{Channel = this.Index,
                    DataType = typeof(ushort),                      Code = QueryCode.DioActiveMask,
                    PointsToQuery = 0x002 }

            };

            // Every item shares the same master and slave address. IndexPoll cycles from 0 to
            // MaxQueryPoll - 1: with nine items and a MaxQueryPoll of 4, the slots are
            // 0,1,2,3,0,1,2,3,0.
            for (int iIdx = 0; iIdx < queryArray.Length; iIdx++)
            {
                queryArray[iIdx].modbusMaster = modbusMaster;
                queryArray[iIdx].SlaveAddress = slaveAddress;
                queryArray[iIdx].IndexPoll = (byte)(iIdx % TPPLMW.MaxQueryPoll);
            }

            bool status = TPPLMW.QueryPolls(ref queryArray, cancelToken);

            // When the batch call itself fails, no response is decoded and no property changes.
            if (!status)
            {
                return status;
            }


            object[] data = new object[queryArray.Length];
            for (int iIdx = 0; iIdx < queryArray.Length; iIdx++)
            {
                var response = queryArray[iIdx].Response;

                // A missing response fails the query, as a non-zero first data word does.
                if (response != null && response.Data != null)
                {
                    // A non-zero first data word logs the item's position and marks the whole
                    // query failed. The loop still goes on, so every item is decoded or logged.
                    if (response.Data[0] == 0)
                    {
                        if (queryArray[iIdx].DataType == typeof(string))
                        {
                            // BigEndianUnicode reads two bytes per character, high byte first.
                            // Trimming trailing NUL characters keeps them out of Name and
                            // SerialNumber.
                            data[iIdx] = Encoding.BigEndianUnicode.GetString(response.MessageFrame, 5, response.MessageFrame.Length - 5).TrimEnd(new char[] { '\0' });

                        }
                        else if (queryArray[iIdx].DataType == typeof(ushort))
                        {
                            data[iIdx] = response.Data[1];

                        }
                        else if (queryArray[iIdx].DataType == typeof(List<byte>))
                        {
                            data[iIdx] = response.MessageFrame.Skip(5).ToList();
                        }

                        ApplicationLogger.Instance.LogDEBUGInformation(string.Format("{0}({1}) = {2}", queryArray[iIdx].Code, queryArray[iIdx].IndexPoll, data[iIdx]));
                    }
                    else
                    {
                        ApplicationLogger.Instance.LogINFOString(string.Format("Failed to QuerySystemInformation {0}", iIdx));
                        status = false;
                    }
                }
                else
                {
                    status = false;
                }
            }


            // Properties are assigned only here, after every item has succeeded.
            if (status)
            {
                Name = (string)data[0];
                SerialNumber = (string)data[1];
                SensorVersion = (ushort)data[2];
                DutyCycle = (ushort)data[3];
                EUID = (ushort)data[4];
                SensorCount = (ushort)data[5];
                SensorMask = (ushort)data[6];

                byte[] property = ((List<byte>)data[7]).ToArray();
                // The first two bytes form DeviceProperty, high byte first: bytes 0x00 and 0x19
                // give 0x0019. This step needs at least six bytes in the list.
                DeviceProperty = (ushort)((property[0] << 8) + property[1]);
                // Bytes 0x00, 0x02, 0x00, 0x00 give DeviceID 0x00020000.
                DeviceID = (UInt32)(property[2] << 24) + (UInt32)(property[3] << 16) + (UInt32)(property[4] << 8) + (UInt32)(property[5]);

                // The bytes from offset 6 are read as ASCII text. Major is its second character,
                // minor the fourth and fifth, and patch the character code of the sixth, so text
                // x1.23a yields 1, 23 and 97. If the text is too short or non-numeric there, the
                // exception is only logged: FirmwareVersion keeps its earlier value and the rest
                // of the update continues.
                string temp = Encoding.ASCII.GetString(property, 6, property.Length - 6);
                try
                {
                    FirmwareVersion = new Firmware_Version() { u8_Major = UInt32.Parse(temp.Substring(1, 1)), u8_Minor = UInt32.Parse(temp.Substring(3, 2)), u8_Patch = (UInt32)temp.Substring(5, 1).ToCharArray()[0] };
                }
                catch (Exception ex)
                {
                    ApplicationLogger.Instance.LogDEBUGInformation(ex.Message);
                }

                DioActiveMask = (ushort)data[8];


                // The list is rebuilt with SensorCount new Sensor objects, each starting with
                // SensorChanged true, so earlier sensor details are discarded. A SensorCount of 0
                // leaves the list empty.
                SensorList.Clear();
                SensorList = new List<Sensor>();
                while (SensorList.Count < SensorCount)
                {
                    SensorList.Add(new Sensor());
                }
                // Because DeviceChanged is cleared only on full success, a failed query leaves the
                // channel marked for another attempt.
                DeviceChanged = false;
            }
            return status;
        }


        /// <summary>
        /// For an mA channel, only the channel tag name is read, and it is stored as SerialNumber.
        /// Name, DeviceID, SensorVersion, SensorCount and SensorMask get fixed values.
        /// DeviceProperty, DutyCycle, EUID, FirmwareVersion and DioActiveMask are left as they
        /// were. Success and failure follow the same all-or-nothing rule as QueryDeviceInformation.
        /// </summary>
        public bool QueryInformation_mA(ModbusMaster modbusMaster, byte slaveAddress, CancellationTokenSource cancelToken)
        {
            if (modbusMaster == null)
            {
                return false;
            }
            QueryItem[] queryArray = new QueryItem[]{
                new QueryItem{Channel = this.Index,
                    DataType = typeof(string),                      Code = QueryCode.ChannelTagName,
                    PointsToQuery = 32},
            };

            for (int iIdx = 0; iIdx < queryArray.Length; iIdx++)
            {
                queryArray[iIdx].modbusMaster = modbusMaster;
                queryArray[iIdx].SlaveAddress = slaveAddress;
                queryArray[iIdx].IndexPoll = (byte)(iIdx % TPPLMW.MaxQueryPoll);
            }

            bool status = TPPLMW.QueryPolls(ref queryArray, cancelToken);

            if (!status)
            {
                return status;
            }

            object[] data = new object[queryArray.Length];
            for (int iIdx = 0; iIdx < queryArray.Length; iIdx++)
            {
                var response = queryArray[iIdx].Response;

                if (response != null && response.Data != null)
                {
                    if (response.Data[0] == 0)
                    {
                        if (queryArray[iIdx].DataType == typeof(string))
                        {
                            data[iIdx] = Encoding.BigEndianUnicode.GetString(response.MessageFrame, 5, response.MessageFrame.Length - 5).TrimEnd(new char[] { '\0' });

                        }
                        else if (queryArray[iIdx].DataType == typeof(ushort))
                        {
                            data[iIdx] = response.Data[1];

                        }
                        else if (queryArray[iIdx].DataType == typeof(List<byte>))
                        {
                            data[iIdx] = response.MessageFrame.Skip(5).ToList();
                        }

                        ApplicationLogger.Instance.LogDEBUGInformation(string.Format("{0}({1}) = {2}", queryArray[iIdx].Code, queryArray[iIdx].IndexPoll, data[iIdx]));
                    }
                    else
                    {
                        ApplicationLogger.Instance.LogINFOString(string.Format("Failed to QuerySystemInformation {0}", iIdx));
                        status = false;
                    }
                }
                else
                {
                    status = false;
                }
            }

            
            // With SensorCount fixed at 1, a successful query always leaves exactly one new Sensor
            // in SensorList.
            if (status)
            {
                Name = "mA Input Channel";
                DeviceID = 0x00020000;
                SerialNumber = (string)data[0];
                SensorVersion = 0x02;
                SensorCount = 0x01;
                SensorMask = 0x01;

                SensorList.Clear();
                SensorList = new List<Sensor>();
                while (SensorList.Count < SensorCount)
                {
                    SensorList.Add(new Sensor());
                }
                DeviceChanged = false;
            }
            return status;
        }
        #endregion
    }

    #region Channel Animation
    /// <summary>
    /// Values run from 0 to 11; Sensor.ConvertAnimationToStatus maps them to status bytes.
    /// </summary>
    public enum ChannelAnimation
    {
        Normally = 0,
        RATE_Alarm = 1,
        TWA_Alarm = 2,
        STEL_Alarm = 3,
        A1_Alarm = 4,
        A2_Alarm = 5,
        A3_Alarm = 6,
        Fault = 7,
        Inhibit = 8,
        Warning = 9,
        Simulation = 10,
        NA = 11
    };
    #endregion

    #region FaultCode Enum 
    /// <summary>
    /// Values are explicit and do not run in sequence (0x0F is followed by 0x12), so match codes by
    /// value, not by position.
    /// </summary>
    public enum FaultCode
    {
        OK = 0x00,
        INTERNAL_COMMUNICATION_FAILURE = 0x01,
        INTERNAL_MEMORY_FAILURE = 0x02,
        CATALOG_MEMORY_CORRUPTED = 0x03,
        INTERNAL_HARDWARE_FAILURE = 0x04,
        SENSOR_CIRCUIT_FAILURE = 0x05,
        SUPPLIED_VOLTAGE_FAILURE = 0x06,
        INTERNAL_SOFTWARE_FAILURE = 0x07,
        MODBUS_COMMUNICATION_FAILURE = 0x08,
        SENSOR_FAILURE = 0x09,
        ANALOGUE_OUTPUT_MISMATCHED_FAILURE = 0x0A,
        RELAY_NOT_CONTROLLED = 0x0B,
        REMOTE_FAULT_INFORMED_BY_DETECTOR = 0x0C,
        AUXILIARY_BATTERY_FAULT = 0x0D,
        IO_BOARD_NOT_MATCHED_OR_PRESENT = 0x0E,
        IO_CELL_NEGETIVE_READING = 0x0F,
        WIRELESS_NODE_FAULT = 0x12,
        ONLINE_MONITOR_FAULT = 0x13,
        WIRELESS_NODE_BATTERY_LOW = 0x14,
        WIRELESS_NODE_SENSOR_FAULT = 0x15,
        WIRELES_SENSOR_NEGATIVE_READING = 0X16
    };
    #endregion
}
