/*
 * Describes one gas sensor of a channel and reads its configuration over Modbus.
 * QuerySensorInformation sends a batch of QueryItem requests for the channel through
 * TPPLMW.QueryPolls and decodes each reply by its DataType into gas name, unit, alarm levels and
 * sensor-information words. A channel whose low index byte is below 9 is read by
 * QuerySensorInformation_mA instead, which sets the name and ID to fixed values and adds scale,
 * peak and calibration data. Either path writes properties only when every item succeeds, and then
 * clears SensorChanged. ConvertAnimationToStatus turns the current Animation into the Status byte.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.IO;
using Modbus.Device;
using System.Threading;
using System.ComponentModel;
using com.honeywell.guardian.applicationlogger;


namespace Device
{
    [Serializable]
    public enum CommandCode
    {
        AcknowledgeAlarm = 0x0017,
        ResetAlarm = 0x0018,
        SetInhibit = 0x0019,
        Clearinhibit = 0x001A
    }

    /// <summary>
    /// Properties with private setters change only through the query methods. Enabled, Reading,
    /// Status and Animation have public setters and are left for other code to set, though
    /// ConvertAnimationToStatus writes Status.
    /// </summary>
    public class Sensor
    {
        public bool Enabled { get; set; }

        [Description("QueryCode.GasName")]
        public string GasName { get; private set; }

        public UInt16 SensorID { get; private set; }

        [Description("QueryCode.GasUnit")]
        public string GasUnit { get; private set; }

        public ushort UnitID { get; private set; }

        public ushort MeasurmentGasID { get; private set; }

        public ushort DecimalPoint { get; private set; }

        public ushort DetectionMode { get; private set; }

        [Description("QueryCode.FullScale")]
        public float FullScale { get; private set; }

        [Description("QueryCode.Alarm1Level:Low")]
        public float Alarm1 { get; private set; }

        [Description("QueryCode.Alarm2Level:High")]
        public float Alarm2 { get; private set; }

        [Description("QueryCode.Alarm3Level:HighHigh")]
        public float Alarm3 { get; private set; }

        [Description("QueryCode.STELLevel")]
        public float StelAlarm { get; private set; }

        [Description("QueryCode.TWALevel")]
        public float TwaAlarm { get; private set; }

        [Description("QueryCode.LowlowLevel")]
        public float LowlowAlarm { get; private set; }

        [Description("QueryCode.OverRangeLevel")]
        public float OverRange { get; private set; }
        /// <summary>
        /// Error code defined by Channel Errror Code
        /// </summary>
        [Description("Sensor Error")]
        public byte Status { get; set; }

        public ChannelAnimation Animation { get; set; }


        /// <summary>
        /// ture if the Sensor informatio needs to be queried again. 
        /// </summary>
        public bool SensorChanged { get; private set; }

        /// <summary>
        /// Only the mA query writes FullScale and ZeroScale, so a sensor read through the full
        /// query keeps float.MinValue in both.
        /// </summary>
        public Sensor() 
        {
            this.SensorChanged = true;
            this.GasName = string.Empty;
            this.GasUnit = string.Empty;
            FullScale = float.MinValue;
            ZeroScale = float.MinValue;
        }

        #region for Gassiano
        public float Reading { get; set; }

        public float ZeroScale { get; private set; }

        public float PeakReading { get; private set; }

        public UInt16 CalibrationInterval { get; private set; }

        public UInt16 CalibrationDue { get; private set; }

        /// <summary>
        /// Normal gives 0x00; A1, A2 and A3 give 0x44, 0x43 and 0x42; STEL gives 0x46 and TWA 0x47.
        /// Fault and every other value, including RATE_Alarm, Inhibit, Warning, Simulation and NA,
        /// give 0x3F.
        /// </summary>
        public void ConvertAnimationToStatus()
        {
            if (Animation == ChannelAnimation.Normally)
            {
                Status = 0x00;
            }
            else if (Animation == ChannelAnimation.A1_Alarm)
            {
                Status = 0x44;
            }
            else if (Animation == ChannelAnimation.A2_Alarm)
            {
                Status = 0x43;
            }
            else if (Animation == ChannelAnimation.A3_Alarm)
            {
                Status = 0x42;
            }
            else if (Animation == ChannelAnimation.STEL_Alarm)
            {
                Status = 0x46;
            }
            else if (Animation == ChannelAnimation.TWA_Alarm)
            {
                Status = 0x47;
            }
            else if (Animation == ChannelAnimation.Fault)
            {
                Status = 0x3F;
            }
            else
                Status = 0x3F;
        }

        /// <summary>
        /// Reads ten items for an mA channel and decodes them the same way the full query does. On
        /// success, GasName and SensorID get fixed values. GasUnit, the three alarm levels, full
        /// and zero scale, peak reading and both calibration words come from the replies, in array
        /// order. STEL, TWA, low-low, over-range, UnitID and DetectionMode are not touched. This
        /// method has no null check of its own; the routing caller checks the master first.
        /// </summary>
        public bool QuerySensorInformation_mA(ModbusMaster modbusMaster, byte slaveAddress, ushort channelIndex, CancellationTokenSource cancelToken)
        {
            QueryItem[] queryArray = new QueryItem[]{
                new QueryItem{Channel = channelIndex,
                    DataType = typeof(string),                  Code = QueryCode.GasName,
                    PointsToQuery = 32},

                new QueryItem{Channel = channelIndex,
                    DataType = typeof(string),                  Code = QueryCode.GasUnit,
                    PointsToQuery = 32},

                new QueryItem{Channel = channelIndex,
                    DataType = typeof(float),                  Code = QueryCode.Alarm1Level,
                    PointsToQuery = 0x0004},

                new QueryItem{Channel = channelIndex,
                    DataType = typeof(float),                  Code = QueryCode.Alarm2Level,
                    PointsToQuery = 0x0004},

                new QueryItem{Channel = channelIndex,
                    DataType = typeof(float),                  Code = QueryCode.Alarm3Level,
                    PointsToQuery = 0x0004},

                new QueryItem{Channel = channelIndex,
                    DataType = typeof(float),                  Code = QueryCode.FullScale,
                    PointsToQuery = 0x0004},

                new QueryItem{Channel = channelIndex,
                    DataType = typeof(float),                  Code = QueryCode.ZeroScale,
                    PointsToQuery = 0x0004},

                new QueryItem{Channel = channelIndex,
                    DataType = typeof(float),                  Code = QueryCode.PeakReading,
                    PointsToQuery = 0x0004},

                new QueryItem{Channel = channelIndex,
                    DataType = typeof(ushort),                  Code = QueryCode.CalibrationInterval,
                    PointsToQuery = 0x0002},

                new QueryItem{Channel = channelIndex,
                    DataType = typeof(ushort),                  Code = QueryCode.CalibrationDue,
                    PointsToQuery = 0x0002},
                
            };

            // IndexPoll cycles from 0 to MaxQueryPoll - 1, so the items take the poll slots in
            // turn.
            for (int iIdx = 0; iIdx < queryArray.Length; iIdx++)
            {
                queryArray[iIdx].modbusMaster = modbusMaster;
                queryArray[iIdx].SlaveAddress = slaveAddress;
                queryArray[iIdx].IndexPoll = (byte)(iIdx % TPPLMW.MaxQueryPoll);
            }

            // A failed batch returns at once, with no property changed.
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
                    // A non-zero first data word fails the item: its code, slot and that word are
                    // logged, and the loop continues so every item is checked.
                    if (response.Data[0] == 0)
                    {
                        if (queryArray[iIdx].DataType == typeof(string))
                        {
                            data[iIdx] = Encoding.BigEndianUnicode.GetString(response.MessageFrame, 5, response.MessageFrame.Length - 5).TrimEnd(new char[] { '\0' });

                        }
                        else if (queryArray[iIdx].DataType == typeof(float))
                        {
                            // A float arrives in Data[1] and Data[2]. BinaryWriter writes each
                            // word little-endian, so on a little-endian host Data[1] becomes the
                            // low half. For example, Data[1] 0x0000 and Data[2] 0x3F80 give bytes
                            // 00 00 80 3F, which is 1.0.
                            MemoryStream ms = new MemoryStream();
                            BinaryWriter bw = new BinaryWriter(ms);

                            for (int i = 1; i < 3; i++)
                            {
                                bw.Write(response.Data[i]);
                            }

                            data[iIdx] = BitConverter.ToSingle(ms.ToArray(), 0);
                        }
                        else if (queryArray[iIdx].DataType == typeof(ushort))
                        {
                            data[iIdx] = response.Data[1];

                        }
                        else if (queryArray[iIdx].DataType == typeof(List<ushort>))
                        {
                            data[iIdx] = response.Data.Skip(1).ToList();
                        }

                        ApplicationLogger.Instance.LogDEBUGInformation(string.Format("{0}({1}) = {2}", queryArray[iIdx].Code, queryArray[iIdx].IndexPoll, data[iIdx]));
                    }
                    else
                    {
                        ApplicationLogger.Instance.LogINFOString(string.Format("QuerySystemInformation {0}({1}) = {2}",
                            queryArray[iIdx].Code, queryArray[iIdx].IndexPoll, response.Data[0]));
                        status = false;
                    }
                }
                else
                {
                    status = false;
                }
            }

            // Values are taken by array position, so data[8] and data[9] must stay the two
            // calibration words.
            if (status)
            {
                GasName = "mA";
                SensorID = 0x11C;
                GasUnit = (string)data[1];
                Alarm1 = (float)data[2];
                Alarm2 = (float)data[3];
                Alarm3 = (float)data[4];
                FullScale = (float)data[5];
                ZeroScale = (float)data[6];
                PeakReading = (float)data[7];
                CalibrationInterval = (ushort)data[8];
                CalibrationDue = (ushort)data[9];

                // DecimalPoint is the number of digits after the point in the peak reading's
                // invariant-culture text, whose separator is '.': 12.5 gives 1 and 20 gives 0.
                string[] split_value = PeakReading.ToString(CultureInfo.InvariantCulture).Split('.');
                DecimalPoint = (ushort)(split_value.Length > 1 ? split_value[1].Length : 0);

                SensorChanged = false;
            }

            return status;
        }

        /// <summary>
        /// Routes by the low byte of channelIndex: 0x0003 and 0x0103 go to the mA query, while
        /// 0x000A runs the full ten-item query below. The full query fills the names, the alarm,
        /// STEL, low-low, over-range and TWA levels, and the sensor-information words. It leaves
        /// FullScale, ZeroScale, PeakReading and the calibration fields unchanged.
        /// </summary>
        public bool QuerySensorInformation(ModbusMaster modbusMaster, byte slaveAddress, ushort channelIndex, CancellationTokenSource cancelToken)
        {


            // The null check comes before routing, so neither path runs with a null master.
            if (modbusMaster == null)
            {
                return false;
            }

            if ((channelIndex & 0xFF) < 9)
            {
                return QuerySensorInformation_mA(modbusMaster, slaveAddress, channelIndex, cancelToken);
            }
            // Array positions are read back below: 0 and 1 are the names, 2 to 5 the alarm and
            // STEL levels, 6 the sensor-information list, 7 low-low, 8 over-range and 9 TWA.
            QueryItem[] queryArray = new QueryItem[]{
                new QueryItem{Channel = channelIndex,
                    DataType = typeof(string),                  Code = QueryCode.GasName,
                    PointsToQuery = 32},

                new QueryItem{Channel = channelIndex,
                    DataType = typeof(string),                  Code = QueryCode.GasUnit,
                    PointsToQuery = 32},

                new QueryItem{Channel = channelIndex,
                    DataType = typeof(float),                  Code = QueryCode.Alarm1Level,
                    PointsToQuery = 0x0004},

                new QueryItem{Channel = channelIndex,
                    DataType = typeof(float),                  Code = QueryCode.Alarm2Level,
                    PointsToQuery = 0x0004},

                new QueryItem{Channel = channelIndex,
                    DataType = typeof(float),                  Code = QueryCode.Alarm3Level,
                    PointsToQuery = 0x0004},

                new QueryItem{Channel = channelIndex,
                    DataType = typeof(float),                  Code = QueryCode.STELLevel,
                    PointsToQuery = 0x0004},

                new QueryItem{Channel = channelIndex,
                    DataType = typeof(List<ushort>),            Code = QueryCode.SensorInformation,
                    PointsToQuery = 10 },

                new QueryItem{Channel = channelIndex,
                    DataType = typeof(float),                   Code = QueryCode.LowlowLevel,
                    PointsToQuery = 0x0004},

                new QueryItem{Channel = channelIndex,
                    DataType = typeof(float),                   Code = QueryCode.OverRangeLevel,
                    PointsToQuery = 0x0004},

                new QueryItem{Channel = channelIndex,
                    DataType = typeof(float),                  Code = QueryCode.TWALevel,
                    PointsToQuery = 0x0004},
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
                        else if (queryArray[iIdx].DataType == typeof(float))
                        {
                            MemoryStream ms = new MemoryStream();
                            BinaryWriter bw = new BinaryWriter(ms);

                            for (int i = 1; i < 3; i++)
                            {
                                bw.Write(response.Data[i]);
                            }

                            data[iIdx] = BitConverter.ToSingle(ms.ToArray(), 0);
                        }
                        else if (queryArray[iIdx].DataType == typeof(ushort))
                        {
                            data[iIdx] = response.Data[1];

                        }
                        else if (queryArray[iIdx].DataType == typeof(List<ushort>))
                        {
                            // The list keeps every data word after the result word, so its first
                            // entry is Data[1].
                            data[iIdx] = response.Data.Skip(1).ToList();
                        }

                        ApplicationLogger.Instance.LogDEBUGInformation(string.Format("{0}({1}) = {2}", queryArray[iIdx].Code, queryArray[iIdx].IndexPoll, data[iIdx]));
                    }
                    else
                    {
                        ApplicationLogger.Instance.LogINFOString(string.Format("QuerySystemInformation {0}({1}) = {2}", queryArray[iIdx].Code, queryArray[iIdx].IndexPoll, response.Data[0]));
                        status = false;
                    }
                }
                else
                {
                    status = false;
                }
            }

            // Fields are assigned only after all ten items succeed; a failure anywhere leaves
            // every earlier value, and SensorChanged, as they were.
            if (status)
            {
                GasName = (string)data[0];
                GasUnit = (string)data[1];
                Alarm1 = (float)data[2];
                Alarm2 = (float)data[3];
                Alarm3 = (float)data[4];
                StelAlarm = (float)data[5];

                // Needs at least five words. SensorID is the first word with its two bytes
                // swapped, whatever the host byte order, because GetBytes and ToUInt16 share that
                // order: 0x1C01 becomes 0x011C. The next four words are taken as they are.
                List<ushort> property = (List<ushort>)data[6];
                byte[] tempArray = BitConverter.GetBytes(property[0]);
                Array.Reverse(tempArray);
                SensorID = BitConverter.ToUInt16(tempArray, 0);
                UnitID = property[1];
                MeasurmentGasID = property[2];
                DecimalPoint = property[3];
                DetectionMode = property[4];

                LowlowAlarm = (float)data[7];
                OverRange = (float)data[8];
                TwaAlarm = (float)data[9];

                SensorChanged = false;
            }
            return status;
        }
        #endregion Sensor:Get the sensor information
    }
}
