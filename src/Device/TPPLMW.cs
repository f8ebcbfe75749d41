/*
 * Polls a gas-monitoring controller over Modbus and turns its system status, per-channel status
 * bits and sensor readings into real-time instrument records. Poll is the main cycle. It reads
 * system information once, then reads system status and channel status bits, queries details for
 * devices or sensors flagged as changed, and reads animation, signal and wireless-status registers
 * for the rest. Finally it builds RealTimeDataList and raises DataReceived. DeviceList holds all
 * 73 channels and carries the state shared between these steps. Query and command requests use
 * register mailboxes: the code writes a request block after a slot's base address, writes 1 to the
 * base, then reads the answer starting four registers above the base. CancelToken is read without
 * a null check by every update method, so it must be assigned before polling starts.
 */
namespace Device
{
	using com.honeywell.guardian.applicationlogger;
	using message;
	using raeinstrument = message.raeinstrument;
	using Modbus.Data;
	using Modbus.Device;
	using Modbus.Message;
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using System.Text;
	using System.Threading;
	using System.Threading.Tasks;

	public class TPPLMW : IModbusDevice
	{
		#region STATIC

		/// <summary>
		/// Highest channel number. DeviceList keys run from 1 to 73, and the byte loop counters
		/// stop at this value without overflowing.
		/// </summary>
		public const byte MaxDevice = 73;

		/// <summary>
		/// Number of query mailbox slots. QuerySystemInformation takes the item index modulo this
		/// value, so slot bases fall at multiples of 100 from 0 to 900.
		/// </summary>
		public const byte MaxQueryPoll = 10;

		/// <summary>
		/// Number of command mailbox slots. Each slot base is RegisterAddress.CommandPoll plus
		/// index times 100.
		/// </summary>
		public const byte MaxCommandPoll = 10;

		public const ushort MaxNumberOfPoints = 64;

		public const int Timeout = 1000;

		/// <summary>
		/// Reduces a one-byte sensor status bitmask to one alarm enum. It is used only for devices
		/// whose SensorVersion is 1.
		/// </summary>
		private static raeinstrument.SensorAlarmStatus ConvertSensorStatus(
			byte bySensorStatus
			)
		{
			raeinstrument.SensorAlarmStatus state = raeinstrument.SensorAlarmStatus.SENSOR_STATUS_INIT;
			// When several bits are set, the lowest set bit, the most severe, decides: the loop
			// runs from bit 0 to bit 7 and stops at the first match. For example, 0x06 gives HIHI.
			// 0 gives INIT.
			for (int i = 0; i < 8; i++)
			{
				byte b = (byte)(bySensorStatus & (1 << i));
				if (b != 0)
				{
					if (b == 0x01)
					{
						state = raeinstrument.SensorAlarmStatus.SENSOR_STATUS_OVER;
					}
					else if (b == 0x02)
					{
						state = raeinstrument.SensorAlarmStatus.SENSOR_STATUS_HIHI;
					}
					else if (b == 0x04)
					{
						state = raeinstrument.SensorAlarmStatus.SENSOR_STATUS_HI;
					}
					else if (b == 0x08)
					{
						state = raeinstrument.SensorAlarmStatus.SENSOR_STATUS_TWA;
					}
					else if (b == 0x10)
					{
						state = raeinstrument.SensorAlarmStatus.SENSOR_STATUS_STEL;
					}
					else if (b == 0x20)
					{
						state = raeinstrument.SensorAlarmStatus.SENSOR_STATUS_BATTERY;
					}
					else if (b == 0x40)
					{
						state = raeinstrument.SensorAlarmStatus.SENSOR_STATUS_EXPIRED;
					}
					else if (b == 0x80)
					{
						state = raeinstrument.SensorAlarmStatus.SENSOR_STATUS_ZERO;
					}
					else
					{
						state = raeinstrument.SensorAlarmStatus.SENSOR_STATUS_INIT;
					}
					break;
				}
			}
			return state;
		}

		#endregion STATIC

		/// <summary>
		/// Holds the 1216 discrete inputs filled by two 608-bit reads. Bits 0 to 47 are the system
		/// summary. Each channel then has a 16-bit block starting at bit 48, so channel 73's block
		/// ends exactly at 48 + 73 * 16 = 1216.
		/// </summary>
		private bool[] bChannelStatusAndSystemSummary = new bool[76 * 16];

		/// <summary>
		/// Creates all 73 channel devices up front so that DeviceList lookups by any channel from 1
		/// to 73 never miss. It then fills the fallback sensor and unit ID tables.
		/// </summary>
		public TPPLMW()
		{
			DeviceList = new Dictionary<byte, MeshDevice>();
			EnabledChannel = new List<byte>();
			ChannelStatus = new Dictionary<StatusID, bool>();
			RealTimeDataList = new List<raeinstrument.InstrumentRealtimeInfo>();
			SensorIdMap = new Dictionary<string, ushort>(StringComparer.OrdinalIgnoreCase);
			OfflineChannel = new List<byte>();
			UnitIdMap = new Dictionary<string, ushort>();

			// Channels 1 to 8 are mA inputs, channel 73 is the met device and 9 to 72 are
			// wireless. The mA readers rely on this range because they always read channels 1 to 8
			// as one block.
			for (byte i = 1; i <= MaxDevice; i++)
			{
				DeviceList[i] = new MeshDevice(i);
				if (i < 9)
				{
					DeviceList[i].DeviceType = MeshDeviceType.mA;
				}
				else if (i == MaxDevice)
				{
					DeviceList[i].DeviceType = MeshDeviceType.PRISARENMet;
				}
				else
				{
					DeviceList[i].DeviceType = MeshDeviceType.Wireless;
				}
			}

			// These IDs are used only when a sensor reports ID 0. The dictionary ignores case, so
			// a gas name upper-cased by ConvertDevice2Proto, such as "CL2", still finds "Cl2".
			// Some names share an ID, for example CH4 and LELIR both give 281.
			SensorIdMap["CO"] = 257;
			SensorIdMap["H2S"] = 258;
			SensorIdMap["SO2"] = 259;
			SensorIdMap["NO"] = 260;
			SensorIdMap["NO2"] = 261;
			SensorIdMap["Cl2"] = 262;
			SensorIdMap["O2"] = 263;
			SensorIdMap["VOC"] = 264;
			SensorIdMap["LEL"] = 265;
			SensorIdMap["NH3"] = 266;
			SensorIdMap["PH3"] = 267;
			SensorIdMap["HCN"] = 268;
			SensorIdMap["ETO"] = 269;
			SensorIdMap["VOL"] = 270;
			SensorIdMap["ClO2"] = 271;
			SensorIdMap["COCl2"] = 272;
			SensorIdMap["HCl"] = 273;
			SensorIdMap["HF"] = 274;
			SensorIdMap["H2"] = 275;
			SensorIdMap["HCHO"] = 276;
			SensorIdMap["CH3SH"] = 277;
			SensorIdMap["GAMMA"] = 278;
			SensorIdMap["NEUTRON"] = 279;
			SensorIdMap["CO2"] = 280;
			SensorIdMap["CH4"] = 281;
			SensorIdMap["LELIR"] = 281;
			SensorIdMap["TEMP"] = 282;
			SensorIdMap["R.H"] = 283;
			SensorIdMap["MA"] = 284;
			SensorIdMap["V"] = 285;
			SensorIdMap["IO"] = 286;
			SensorIdMap["DIN"] = 286;
			SensorIdMap["DO"] = 542;
			SensorIdMap["SPEED"] = 287;
			SensorIdMap["DIR"] = 288;
			SensorIdMap["PRESSURE"] = 289;
			SensorIdMap["BAR"] = 289;
			SensorIdMap["MOTION"] = 290;
			SensorIdMap["ACCELEROMETER"] = 546;
			SensorIdMap["ACCELEROMETER.X"] = 802;
			SensorIdMap["ACCELEROMETER.Y"] = 1058;
			SensorIdMap["ACCELEROMETER.Z"] = 1314;
			SensorIdMap["GPS"] = 291;
			SensorIdMap["C3H3CN"] = 292;
			SensorIdMap["NOISE"] = 293;

			// Unit lookups use the default ordinal comparer, so case matters. "%Vol" gives 1 while
			// "%VOL" gives 40, and "mg/m^3" and "mg/m3" both give 15.
			UnitIdMap["ppm"] = 0;
			UnitIdMap["%"] = 1;
			UnitIdMap["%Vol"] = 1;
			UnitIdMap["ppb"] = 2;
			UnitIdMap["DegC"] = 3;
			UnitIdMap["mg"] = 4;
			UnitIdMap["ug"] = 5;
			UnitIdMap["mA"] = 6;
			UnitIdMap["V"] = 7;
			UnitIdMap["DegF"] = 8;
			UnitIdMap["uSv/h"] = 9;
			UnitIdMap["uR/h"] = 10;
			UnitIdMap["cps"] = 11;
			UnitIdMap["m/sec"] = 12;
			UnitIdMap["Deg"] = 13;
			UnitIdMap["ug/m^3"] = 14;
			UnitIdMap["mg/m^3"] = 15;
			UnitIdMap["mg/m3"] = 15;
			UnitIdMap["mBar"] = 16;
			UnitIdMap["W/m2"] = 17;
			UnitIdMap["-"] = 18;
			UnitIdMap["Bts/m"] = 19;
			UnitIdMap["Bth/m"] = 20;
			UnitIdMap["mSv/h"] = 21;
			UnitIdMap["mR/h"] = 22;
			UnitIdMap["kcps"] = 23;
			UnitIdMap["Sv/h"] = 24;
			UnitIdMap["R/h"] = 25;
			UnitIdMap["Mcps"] = 26;
			UnitIdMap["uSv"] = 27;
			UnitIdMap["uR"] = 28;
			UnitIdMap["mSv"] = 29;
			UnitIdMap["mR"] = 30;
			UnitIdMap["Sv"] = 31;
			UnitIdMap["R"] = 32;
			UnitIdMap["urem"] = 33;
			UnitIdMap["mrem"] = 34;
			UnitIdMap["rem"] = 35;
			UnitIdMap["urem/h"] = 36;
			UnitIdMap["mrem/h"] = 37;
			UnitIdMap["rem/h"] = 38;
			UnitIdMap["%LEL"] = 39;
			UnitIdMap["%VOL"] = 40;
			UnitIdMap["uGy"] = 41;
			UnitIdMap["mGy"] = 42;
			UnitIdMap["Gy"] = 43;
			UnitIdMap["uGy/h"] = 44;
			UnitIdMap["mGy/h"] = 45;
			UnitIdMap["Gy/h"] = 46;
			UnitIdMap["%CH4"] = 47;
			UnitIdMap["μ"] = 48;
			UnitIdMap["μmol/mol"] = 49;
			UnitIdMap["x10-6"] = 50;
			UnitIdMap["g"] = 51;
			UnitIdMap["bpm"] = 52;
			UnitIdMap["MPH"] = 53;
			UnitIdMap["UMOL/MOL"] = 54;
			UnitIdMap["dBA"] = 56;
		}

		// Properties
		public byte SlaveAddress
		{
			get;
			set;
		}

		/// <summary>
		/// Copied into the data_interval field of every record built here.
		/// </summary>
		public int DataInterval
		{
			get;
			set;
		}

		public Dictionary<byte, MeshDevice> DeviceList
		{
			get;
			private set;
		}

		/// <summary>
		/// Channels whose online bit was set at the last status read, in ascending order.
		/// UpdateChannelStatus replaces the list with a new instance when the set changes, so a
		/// reference taken earlier keeps the old contents.
		/// </summary>
		public List<byte> EnabledChannel
		{
			get;
			private set;
		}

		/// <summary>
		/// Channels that went from online to offline at the most recent status read. The list is
		/// cleared on each read, so each drop is reported for one cycle only.
		/// </summary>
		public List<byte> OfflineChannel
		{
			get;
			private set;
		}

		/// <summary>
		/// True only right after a status read in which the list of online channels differed from
		/// the previous one.
		/// </summary>
		public bool ChannelChanged
		{
			get;
			private set;
		}

		public Dictionary<StatusID, bool> ChannelStatus
		{
			get;
			private set;
		}

		/// <summary>
		/// The fields from here to TPPLMWSetting are filled from the seven system status registers
		/// by UpdateSystemStatus.
		/// </summary>
		public FaultCode SystemError
		{
			get;
			private set;
		}

		public byte PowerStatus
		{
			get;
			private set;
		}

		public byte PowerPercentage
		{
			get;
			private set;
		}

		public byte MonitoringStatus
		{
			get;
			private set;
		}

		public byte OnlineNodeCount
		{
			get;
			private set;
		}

		public ushort MonitorThreshold
		{
			get;
			private set;
		}

		public ushort MainRelayStatus
		{
			get;
			private set;
		}

		public ushort RelayStatus1
		{
			get;
			private set;
		}

		public string SerialNumber
		{
			get;
			private set;
		}

		public string SystemLabel
		{
			get;
			private set;
		}

		public string ProductName
		{
			get;
			private set;
		}

		/// <summary>
		/// Rebuilt on each Poll, UpdateData or SetInstrumentOffline call. The same instance is
		/// passed to DataReceived, so handlers see it cleared on the next cycle.
		/// </summary>
		public List<raeinstrument.InstrumentRealtimeInfo> RealTimeDataList
		{
			get;
			set;
		}

		public Dictionary<string, ushort> SensorIdMap
		{
			get;
			set;
		}

		public Dictionary<string, ushort> UnitIdMap
		{
			get;
			set;
		}

		/// <summary>
		/// Dereferenced directly by the update and poll methods, so it must be non-null before any
		/// of them run.
		/// </summary>
		public CancellationTokenSource CancelToken
		{
			get;
			set;
		}

		public ushort TPPLMWSetting
		{
			get;
			private set;
		}

		#region Data

		/// <summary>
		/// Builds the record for the controller itself, without sensors. Poll appends the sensors
		/// of non-wireless channels to it.
		/// </summary>
		public raeinstrument.InstrumentRealtimeInfo GetSystemInfoRecord()
		{
            raeinstrument.InstrumentRealtimeInfo info = new raeinstrument.InstrumentRealtimeInfo();

            info.common_info = new raeinstrument.InstrumentCommonInfo();
            info.common_info.serial_number = SerialNumber;
            info.common_info.product_name = "Touchpoint Plus";
            info.common_info.product_id = 0xb0500000;
            info.common_info.product_type = 2;
            info.common_info.is_from_app = false;

            info.basic_info = new raeinstrument.InstrumentRealtimeBaiscInfo();
            info.basic_info.is_active = true;
            info.basic_info.data_interval = DataInterval;
            info.basic_info.device_active = raeinstrument.DeviceActive.ACTIVE;
            info.basic_info.from_protocol = (int)InstrumentProtocolType.IPT_system;
            info.basic_info.device_update = raeinstrument.DeviceUpdate.UPDATE;

            info.record_info = new raeinstrument.InstrumentRecordInfo();
            // Seconds since 1970, truncated to int and then widened to long.
            info.record_info.gmt_timestamp = (long)(int)(System.DateTime.UtcNow - DateTime.Parse("1970-01-01 00:00:00")).TotalSeconds;
            info.record_info.instrument_fault_status = 0;
            info.record_info.power_type = PowerStatus;
            // A raw power type of 2 is reported as 0. Other values pass through unchanged.
            if (info.record_info.power_type == 2)
            {
                info.record_info.power_type = 0;
            }
            info.record_info.instrument_alarm_status = 0;
            info.record_info.hardware_info = 4;
            info.record_info.battery_percent = PowerPercentage;
            info.record_info.radio_data = new raeinstrument.RadioData();
            info.record_info.radio_data.channel_id = 0;
            info.record_info.radio_data.radio_id = 0;
            info.record_info.radio_data.rf_signal = 0;

            // string.Format turns a null SerialNumber into an empty string, so the Length check
            // below cannot fail on null. Longer serials are cut to 23 characters; a 30-character
            // serial keeps its first 23.
            info.record_info.radio_data.serial_number = string.Format("{0}", SerialNumber);
            if (info.record_info.radio_data.serial_number.Length > 23)
            {
                info.record_info.radio_data.serial_number = info.record_info.radio_data.serial_number.Substring(0, 23);
            }

            return info;
		}

		/// <summary>
		/// Reads all 1216 status bits, copies the system summary bits into ChannelStatus and the
		/// per-channel bits into each device. It also detects online and offline transitions and
		/// recomputes EnabledChannel. Returns false only for a null master or a cancellation.
		/// </summary>
		private bool UpdateChannelStatus(ModbusMaster modbusMaster)
		{
			if (modbusMaster == null)
			{
				return false;
			}

			if (CancelToken.IsCancellationRequested)
			{
				return false;
			}

			bool[] inputs = modbusMaster.ReadInputs(this.SlaveAddress, (ushort)RegisterAddress.SystemSummary, 608);
			// A null read leaves the buffer untouched, so the previous cycle's bits are used for
			// that half.
			if (inputs != null)
			{
				inputs.CopyTo(bChannelStatusAndSystemSummary, 0);
			}

			// The second half of the buffer comes from a fixed input address rather than one
			// derived from the first read.
			inputs = modbusMaster.ReadInputs(this.SlaveAddress, 1632, 608);
			if (inputs != null)
			{
				inputs.CopyTo(bChannelStatusAndSystemSummary, 608);
			}

			ChannelStatus[StatusID.TWA_Alarm] = bChannelStatusAndSystemSummary[1];
			ChannelStatus[StatusID.STEL_Alarm] = bChannelStatusAndSystemSummary[2];
			ChannelStatus[StatusID.Alarm1] = bChannelStatusAndSystemSummary[3];
			ChannelStatus[StatusID.Alarm2] = bChannelStatusAndSystemSummary[4];
			ChannelStatus[StatusID.Alarm3] = bChannelStatusAndSystemSummary[5];
			ChannelStatus[StatusID.Inhibit] = bChannelStatusAndSystemSummary[6];
			ChannelStatus[StatusID.Fault] = bChannelStatusAndSystemSummary[7];
			ChannelStatus[StatusID.Warning] = bChannelStatusAndSystemSummary[33];

			List<byte> onlineChannels = new List<byte>();
			OfflineChannel.Clear();
			for (byte i = 1; i <= MaxDevice; i++)
			{
				// Each status bit sits at 48 + (i - 1) * 16 plus a bit position within the channel
				// block. The (n - 1) form turns a one-based bit number into an index. For example,
				// channel 3's online bit is at 58 + 32 = 90.
				DeviceList[i].ChannelStatus[StatusID.TWA_Alarm] = bChannelStatusAndSystemSummary[(49 - 1) + (i - 1) * 16];
				DeviceList[i].ChannelStatus[StatusID.STEL_Alarm] = bChannelStatusAndSystemSummary[(50 - 1) + (i - 1) * 16];
				DeviceList[i].ChannelStatus[StatusID.Alarm1] = bChannelStatusAndSystemSummary[(51 - 1) + (i - 1) * 16];
				DeviceList[i].ChannelStatus[StatusID.Alarm2] = bChannelStatusAndSystemSummary[(52 - 1) + (i - 1) * 16];
				DeviceList[i].ChannelStatus[StatusID.Alarm3] = bChannelStatusAndSystemSummary[(53 - 1) + (i - 1) * 16];
				DeviceList[i].ChannelStatus[StatusID.Inhibit] = bChannelStatusAndSystemSummary[(54 - 1) + (i - 1) * 16];
				DeviceList[i].ChannelStatus[StatusID.Fault] = bChannelStatusAndSystemSummary[(55 - 1) + (i - 1) * 16];
				DeviceList[i].ChannelStatus[StatusID.ChannelType] = bChannelStatusAndSystemSummary[(57 - 1) + (i - 1) * 16];
				DeviceList[i].ChannelStatus[StatusID.ChannelEnable] = bChannelStatusAndSystemSummary[(58 - 1) + (i - 1) * 16];

                //Check if Device online state changed
                if (DeviceList[i].ChannelStatus.ContainsKey(StatusID.ChannelOnline))
                {
                    if (bChannelStatusAndSystemSummary[(59 - 1) + (i - 1) * 16] != DeviceList[i].ChannelStatus[StatusID.ChannelOnline])
                    {
                        DeviceList[i].DeviceChanged = true;

                        // The stored value is still the previous one here. True means the channel
                        // was online and has just dropped.
                        if (DeviceList[i].ChannelStatus[StatusID.ChannelOnline])
                        {
                            OfflineChannel.Add(i);
                        }
                    }
                }
                else
                {
                    DeviceList[i].DeviceChanged = true;
                }

				// Overwritten only after the comparison above, because that comparison needs the
				// old value.
				DeviceList[i].ChannelStatus[StatusID.ChannelOnline] = bChannelStatusAndSystemSummary[(59 - 1) + (i - 1) * 16];

				DeviceList[i].ChannelStatus[StatusID.Warning] = bChannelStatusAndSystemSummary[(61 - 1) + (i - 1) * 16];
				DeviceList[i].ChannelStatus[StatusID.Acknowledged] = bChannelStatusAndSystemSummary[(62 - 1) + (i - 1) * 16];

				if (DeviceList[i].ChannelStatus[StatusID.ChannelOnline])
				{
					onlineChannels.Add(i);
				}
			}

			// Both lists are built in ascending channel order, so an order-sensitive comparison
			// matches whenever they hold the same channels.
			if (!EnabledChannel.SequenceEqual(onlineChannels))
			{
				EnabledChannel = onlineChannels;
				ChannelChanged = true;
			}
			else
			{
				ChannelChanged = false;
			}

			return true;
		}

		/// <summary>
		/// Reads seven input registers and splits them into the system status properties. Two of
		/// the registers pack two bytes each. Returns false on a null master, a cancellation or a
		/// null read.
		/// </summary>
		private bool UpdateSystemStatus(ModbusMaster modbusMaster)
		{
			if (modbusMaster == null)
			{
				return false;
			}

			if (CancelToken.IsCancellationRequested)
			{
				return false;
			}

			ushort[] statusAndSetting = modbusMaster.ReadInputRegisters(this.SlaveAddress, (ushort)RegisterAddress.SystemStatus, 7);
			if (statusAndSetting == null)
			{
				return false;
			}

			SystemError = (FaultCode)statusAndSetting[0];
			// The high byte is the power state and the low byte the percentage. For example,
			// 0x0164 gives PowerStatus 1 and PowerPercentage 100.
			PowerStatus = (byte)(statusAndSetting[1] >> 8);
			PowerPercentage = (byte)(statusAndSetting[1]);
			MonitoringStatus = (byte)(statusAndSetting[2] >> 8);
			OnlineNodeCount = (byte)(statusAndSetting[2]);
			MonitorThreshold = (statusAndSetting[3]);
			MainRelayStatus = (statusAndSetting[4]);
			RelayStatus1 = (statusAndSetting[5]);
			TPPLMWSetting = (statusAndSetting[6]);

			return true;
		}

		#endregion Data

		#region Device

		/// <summary>
		/// Reads the serial number, label and product name through three parallel mailbox queries.
		/// Once ProductName is non-empty it returns true without any bus traffic, so the query
		/// repeats on every cycle until a product name has been read.
		/// </summary>
		private bool QuerySystemInformation(ModbusMaster modbusMaster)
		{
			if (!string.IsNullOrEmpty(ProductName))
			{
				return true;
			}

			if (modbusMaster == null)
			{
				return false;
			}

			if (CancelToken.IsCancellationRequested)
			{
				return false;
			}

			// -------------------------------------------------------------------------------------------------------------
			QueryItem[] pollItems = new QueryItem[]
			{
				new QueryItem { Channel = 0, DataType = typeof(string), Code = QueryCode.SerialNumber, PointsToQuery = 32},
                new QueryItem { Channel = 0, DataType = typeof(string), Code = QueryCode.SystemLabel, PointsToQuery = 32},
                new QueryItem { Channel = 0, DataType = typeof(string), Code = QueryCode.SystemProductName, PointsToQuery = 32}
			};

			for (int i = 0; i < pollItems.Length; i++)
			{
				pollItems[i].modbusMaster = modbusMaster;
				pollItems[i].SlaveAddress = this.SlaveAddress;
			    // Gives the three items slots 0, 1 and 2, so their mailboxes do not overlap while
			    // they run in parallel.
			    pollItems[i].IndexPoll = (byte)(i % MaxQueryPoll);
			}

			bool bSucc = QueryPolls(ref pollItems, CancelToken);
			if(!bSucc)
				return bSucc;

			// -------------------------------------------------------------------------------------------------------------
			string[] queryResult = new string[pollItems.Length];
			for (int i = 0; i < pollItems.Length; i++)
			{
				ReadHoldingInputRegistersResponse queryResponse = pollItems[i].Response;
				// The first response register is a status word, and only 0 is taken as success. A
				// failed item leaves its result null.
				if (queryResponse != null && queryResponse.Data != null && queryResponse.Data[0] == 0x0000)
				{
					// MessageFrame starts with three bytes: unit address, function code and byte
					// count. Offset 5 skips those bytes and the status register. With 32 registers
					// read, the remaining 62 bytes decode as UTF-16 big-endian into up to 31
					// characters, and trailing NULs are trimmed.
					queryResult[i] = Encoding.BigEndianUnicode.GetString(queryResponse.MessageFrame, 5, queryResponse.MessageFrame.Length - 5).TrimEnd('\x0000');
					ApplicationLogger.Instance.LogDEBUGInformation(string.Format("{0}({1}) = {2}", pollItems[i].Code, pollItems[i].IndexPoll, queryResult[i]));
				}
				else
				{
					ApplicationLogger.Instance.LogINFOString(string.Format("Fail to QuerySystemInformation {0}", i));
				}
			}

			SerialNumber = queryResult[0];
			SystemLabel = queryResult[1];
			ProductName = queryResult[2];

            return bSucc;
		}

		/// <summary>
		/// Reads 32 registers per channel for a run of consecutive channels in one request,
		/// starting at the first channel's float-signal register. It stores one float per sensor,
		/// taken from two registers each, and stamps each channel's update time.
		/// </summary>
		private bool UpdateChannelSignal(ModbusMaster modbusMaster, byte slaveAddress, byte firstChannel, byte numberofChannel)
		{
			if (modbusMaster == null)
			{
				return false;
			}

			if (CancelToken.IsCancellationRequested)
			{
				return false;
			}

			ushort startIndex = DeviceList[firstChannel].Register.FloatSignal;
			ushort numberOfPoints = (ushort)(numberofChannel * 32);
			ushort[] registers = modbusMaster.ReadInputRegisters(slaveAddress, startIndex, numberOfPoints);

			if (registers == null)
			{
				return false;
			}

			// BinaryWriter writes each register little-endian, so within a float the first
			// register is the low word. For example, registers 0x0000 then 0x3F80 give bytes 00 00
			// 80 3F, which is 1.0f.
			MemoryStream stream = new MemoryStream();
			BinaryWriter writer = new BinaryWriter(stream);

			for (int i = 0; i < registers.Length; i++)
			{
				writer.Write(registers[i]);
			}

			for (byte i = firstChannel; i < firstChannel + numberofChannel; i++)
			{
				// 32 registers are 64 bytes per channel. Sensor k of that channel starts at byte
				// offset + 4k.
				int offset = (i - firstChannel) * 64;
				for (int sensorId = 0; sensorId < DeviceList[i].SensorList.Count; sensorId++)
				{
					DeviceList[i].SensorList[sensorId].Reading = BitConverter.ToSingle(stream.ToArray(), offset + sensorId * 4);
				}

				DeviceList[i].LastUpdateTime = DateTime.UtcNow;
			}

			return true;
		}

		/// <summary>
		/// mA version of UpdateChannelSignal. Each channel has two registers, one float, so
		/// consecutive channels lie 4 bytes apart in the byte stream.
		/// </summary>
		private bool UpdateChannelSignal_mA(ModbusMaster modbusMaster, byte slaveAddress, byte firstChannel, byte numberofChannel)
		{
			if (modbusMaster == null)
			{
				return false;
			}

			if (CancelToken.IsCancellationRequested)
			{
				return false;
			}

			ushort startIndex = DeviceList[firstChannel].Register.FloatSignal;
			ushort numberOfPoints = (ushort)(numberofChannel * 2);
			ushort[] registers = modbusMaster.ReadInputRegisters(slaveAddress, startIndex, numberOfPoints);

			if (registers == null)
			{
				return false;
			}

			MemoryStream stream = new MemoryStream();
			BinaryWriter writer = new BinaryWriter(stream);

			for (int i = 0; i < registers.Length; i++)
			{
				writer.Write(registers[i]);
			}

			for (byte i = firstChannel; i < firstChannel + numberofChannel; i++)
			{
				int offset = (i - firstChannel) * 2 * 2;
				for (int sensorId = 0; sensorId < DeviceList[i].SensorList.Count; sensorId++)
				{
					DeviceList[i].SensorList[sensorId].Reading = BitConverter.ToSingle(stream.ToArray(), offset + sensorId * 4);
				}

				DeviceList[i].LastUpdateTime = DateTime.UtcNow;
			}

			return true;
		}

		/// <summary>
		/// Reads 16 animation registers per channel, one per sensor slot, for a run of consecutive
		/// channels, and stores each sensor's animation value.
		/// </summary>
		private bool UpdateAnimation(ModbusMaster modbusMaster, byte slaveAddress, byte firstChannel, byte numberofChannel)
		{
			if (modbusMaster == null)
			{
				return false;
			}

			if (CancelToken.IsCancellationRequested)
			{
				return false;
			}

			ushort startIndex = DeviceList[firstChannel].Register.Animation;
			ushort numberOfPoints = (ushort)(numberofChannel * 16);
			ushort[] registers = modbusMaster.ReadInputRegisters(slaveAddress, startIndex, numberOfPoints);

			if (registers == null)
			{
				return false;
			}

			for (byte i = firstChannel; i < firstChannel + numberofChannel; i++)
			{
				int offset = (i - firstChannel) * 16;
				for (int sensorId = 0; sensorId < DeviceList[i].SensorList.Count; sensorId++)
				{
					DeviceList[i].SensorList[sensorId].Animation = (ChannelAnimation)registers[sensorId + offset];
				}

				DeviceList[i].LastUpdateTime = DateTime.UtcNow;
			}

			return true;
		}

		/// <summary>
		/// Reads one animation register per mA channel and applies it to the channel's single
		/// sensor. It then sets or clears the device's monitor-alarm bit from the sensor status.
		/// Channels without sensors are skipped.
		/// </summary>
		private bool UpdateAnimation_mA(ModbusMaster modbusMaster, byte slaveAddress, byte firstChannel, byte numberofChannel)
		{
			if (modbusMaster == null)
			{
				return false;
			}

			if (CancelToken.IsCancellationRequested)
			{
				return false;
			}

			ushort startIndex = DeviceList[firstChannel].Register.Animation;
			ushort numberOfPoints = numberofChannel;
			ushort[] registers = modbusMaster.ReadInputRegisters(slaveAddress, startIndex, numberOfPoints);

			if (registers == null)
			{
				return false;
			}

			for (byte i = firstChannel; i < firstChannel + numberofChannel; i++)
			{
                if (DeviceList[i].SensorList.Count > 0)
                {
                    // Indexing by i - 1 matches the position in the read block only when
                    // firstChannel is 1, which is what both callers pass.
                    DeviceList[i].SensorList[0].Animation = (ChannelAnimation)registers[i - 1];
                    DeviceList[i].SensorList[0].ConvertAnimationToStatus();
                    // Any sensor status other than INIT sets the monitor-alarm bit. INIT clears it
                    // so that a recovered channel stops reporting the alarm.
                    if(DeviceList[i].SensorList[0].Status != (byte)raeinstrument.SensorAlarmStatus.SENSOR_STATUS_INIT)
                    {
                        DeviceList[i].Status |= (ushort)raeinstrument.DeviceAlarmStatus.DEVICE_STATUS_MONITOR_ALARM;
                    }
                    else
                    {
                        // The complement of a ushort is an int, and unchecked lets the negative
                        // value narrow back to a 16-bit mask with that one bit cleared.
                        DeviceList[i].Status &= unchecked((ushort)~(ushort)raeinstrument.DeviceAlarmStatus.DEVICE_STATUS_MONITOR_ALARM);
                    }

                    DeviceList[i].LastUpdateTime = DateTime.UtcNow;
                }
			}

			return true;
		}

		/// <summary>
		/// Reads a 20-register block per channel for a run of consecutive channels. Register 0 is
		/// the status, 1 the power, 2 to 9 the sensor statuses, 10 the parent address, 11 to 14 two
		/// GPS floats, 15 the DIO value, 16 the signal and 17 the configuration count. Registers 18
		/// and 19 are read but not used.
		/// </summary>
		private bool UpdateWirelessStatus(ModbusMaster modbusMaster, byte slaveAddress, byte firstChannel, byte numberofChannel)
		{
			if (modbusMaster == null)
			{
				return false;
			}

			if (CancelToken.IsCancellationRequested)
			{
				return false;
			}

			ushort startIndex = DeviceList[firstChannel].Register.WirelessStatus;
			ushort numberOfPoints = (ushort)(numberofChannel * 20);
			ushort[] registers = modbusMaster.ReadInputRegisters(slaveAddress, startIndex, numberOfPoints);

			if (registers == null)
			{
				return false;
			}

			for (byte i = firstChannel; i < firstChannel + numberofChannel; i++)
			{
				int offset = (i - firstChannel) * 20;

				DeviceList[i].Status = registers[0 + offset];
				DeviceList[i].Power = registers[1 + offset];

				for (int sensorId = 0; sensorId < DeviceList[i].SensorList.Count; sensorId += 2)
				{
					// Each register holds two sensor status bytes, with the high byte going to the
					// even sensor. For example, register 0x0402 gives sensor 0 status 0x04 and
					// sensor 1 status 0x02. The bounds check covers an odd sensor count.
					DeviceList[i].SensorList[sensorId].Status = (byte)(registers[2 + (sensorId / 2) + offset] >> 8);
					if ((sensorId + 1) < DeviceList[i].SensorList.Count)
					{
						DeviceList[i].SensorList[sensorId + 1].Status = (byte)(registers[2 + (sensorId / 2) + offset]);
					}
				}

				DeviceList[i].ParentAddress = registers[10 + offset];

				MemoryStream stream = new MemoryStream();
				BinaryWriter writer = new BinaryWriter(stream);
				for (int j = 11; j <= 14; j++)
				{
					writer.Write(registers[j + offset]);
				}

				// The four registers become 8 bytes. The first 4 bytes are the X value and the
				// next 4 the Y value, using the same low-word-first order as the signal floats.
				byte[] array = stream.ToArray().Take(4).ToArray();
				DeviceList[i].GpsX = BitConverter.ToSingle(array, 0);
				if (DeviceList[i].GpsX != -1)
				{
					// The raw value is in radians and is converted to degrees by multiplying by
					// about 57.2958, so 0.5 becomes about 28.65. The value -1 is kept as the
					// marker for no position.
					DeviceList[i].GpsX = DeviceList[i].GpsX * (180 / (float)Math.PI);
				}

				array = stream.ToArray().Skip(4).Take(4).ToArray();
				DeviceList[i].GpsY = BitConverter.ToSingle(array, 0);
				if (DeviceList[i].GpsY != -1)
				{
					DeviceList[i].GpsY = DeviceList[i].GpsY * (180 / (float)Math.PI);
				}

				DeviceList[i].DioStatus = registers[15 + offset];
				DeviceList[i].RcmSignal = registers[16 + offset];
				// While CfgSetCount holds 0xffff no comparison is made. After that, any change in
				// the device's configuration count marks the device changed, so Poll re-reads its
				// information.
				if (DeviceList[i].CfgSetCount != 0xffff)
				{
					if (DeviceList[i].CfgSetCount != registers[17 + offset])
					{
						DeviceList[i].DeviceChanged = true;
					}
				}

				DeviceList[i].CfgSetCount = registers[17 + offset];

				DeviceList[i].LastUpdateTime = DateTime.UtcNow;
			}

			return true;
		}

		#endregion Device

		#region Basic Command

		/// <summary>
		/// Runs one whole mailbox query in sequence. It writes 105, the channel and the query code
		/// just after the slot base, writes 1 to the base and then reads the answer from base + 4.
		/// The combined read/write request object only supplies addresses and the read request and
		/// is never sent as is. Returns null when any step throws.
		/// </summary>
		public static ReadHoldingInputRegistersResponse QueryPoll(ModbusMaster master, byte slaveAddress, ushort indexPoll, ushort channel, QueryCode queryCode, ushort numberOfPointsToQuery = 32)
		{
            try
            {
                ApplicationLogger.Instance.LogDEBUGInformation(string.Format("QueryPoll {0} for {1}:Start", indexPoll, queryCode));
                RegisterCollection writeRegisterData = new RegisterCollection(new ushort[] { 1 });

                // Query block: 105, CH, query code
                RegisterCollection queryInformationBlock = new RegisterCollection(new ushort[] { 105, channel, (ushort)queryCode });

                // Read the response registers and write 1 register to the poll base address
                ReadWriteMultipleRegistersRequest readWrite = new ReadWriteMultipleRegistersRequest(slaveAddress,
                    (ushort)(4 + (indexPoll * 100)),
                    numberOfPointsToQuery,
                    (ushort)(indexPoll * 100),
                    writeRegisterData);

                // Write the query block after the poll base address
                WriteMultipleRegistersRequest writeRequest = new WriteMultipleRegistersRequest(slaveAddress,
                    (ushort)(readWrite.WriteRequest.StartAddress + 1),
                    queryInformationBlock);
                ApplicationLogger.Instance.LogDEBUGInformation(string.Format("QueryPoll {0} for {1}:WriteRequest1", indexPoll, queryCode));
                // The block must be in place before the base is set to 1, because the read that
                // follows expects the answer to that block.
                master.ExecuteCustomMessage<WriteMultipleRegistersResponse>(writeRequest);

                // Write 1 to the poll base address
                writeRequest = new WriteMultipleRegistersRequest(slaveAddress, readWrite.WriteRequest.StartAddress, writeRegisterData);

                ApplicationLogger.Instance.LogDEBUGInformation(string.Format("QueryPoll {0} for {1}:WriteRequest2", indexPoll, queryCode));
                master.ExecuteCustomMessage<WriteMultipleRegistersResponse>(writeRequest);

                ApplicationLogger.Instance.LogDEBUGInformation(string.Format("QueryPoll {0} for {1}:ReadRequest", indexPoll, queryCode));
                ReadHoldingInputRegistersResponse response = master.ExecuteCustomMessage<ReadHoldingInputRegistersResponse>(readWrite.ReadRequest);

                ApplicationLogger.Instance.LogDEBUGInformation(string.Format("QueryPoll {0} for {1}:Done", indexPoll, queryCode));

                return response;
            }
            catch (Exception e)
            {
                ApplicationLogger.Instance.LogERRORInformation(e.Message);
                return null;
            }
		}

		/// <summary>
		/// First mailbox phase: writes only the request block for the item's slot. QueryPolls runs
		/// this for every item before any item's trigger is written.
		/// </summary>
		public static bool QueryPollStep1(QueryItem item, CancellationTokenSource cancelToken)
		{
			try
			{
                ApplicationLogger.Instance.LogDEBUGInformation(string.Format("QueryPollStep1 {0} for {1}:Start", item.IndexPoll, item.Code));

                if (cancelToken.IsCancellationRequested)
                {
                    return false;
                }

                DateTime startTime = DateTime.Now;
                
				RegisterCollection writeRegisterData = new RegisterCollection(new ushort[] { 1 });

				// Query block: 105, CH, query code
				RegisterCollection queryInformationBlock = new RegisterCollection(new ushort[] { 105, item.Channel, (ushort)item.Code });

				// Read the response registers and write 1 register to the poll base address
				ReadWriteMultipleRegistersRequest readWrite = new ReadWriteMultipleRegistersRequest(item.SlaveAddress,
					(ushort)(4 + (item.IndexPoll * 100)),
					item.PointsToQuery,
					(ushort)(item.IndexPoll * 100),
					writeRegisterData);

				// Write the query block after the poll base address
				WriteMultipleRegistersRequest writeRequest = new WriteMultipleRegistersRequest(item.SlaveAddress,
					(ushort)(readWrite.WriteRequest.StartAddress + 1),
					queryInformationBlock);
                ApplicationLogger.Instance.LogDEBUGInformation(string.Format("QueryPollStep1 {0} for {1}:WriteRequest1", item.IndexPoll, item.Code));
                item.modbusMaster.ExecuteCustomMessage<WriteMultipleRegistersResponse>(writeRequest);

                DateTime stopTime = DateTime.Now;
                ApplicationLogger.Instance.LogDEBUGInformation(string.Format("QueryPollStep1({0}):{1} ms", item.Code, (stopTime - startTime).TotalMilliseconds));

                return true;
			}
			catch (Exception e)
			{
                ApplicationLogger.Instance.LogERRORInformation(e.Message);
				return false;
			}
		}

		/// <summary>
		/// Second mailbox phase: writes 1 to the slot base for the item, after its block has been
		/// written by step 1.
		/// </summary>
		public static bool QueryPollStep2(QueryItem item, CancellationTokenSource cancelToken)
		{
			try
			{
                ApplicationLogger.Instance.LogDEBUGInformation(string.Format("QueryPollStep2 {0} for {1}:Start", item.IndexPoll, item.Code));

                if (cancelToken.IsCancellationRequested)
                {
                    return false;
                }

                DateTime startTime = DateTime.Now;
                
				RegisterCollection writeRegisterData = new RegisterCollection(new ushort[] { 1 });

				// Read the response registers and write 1 register to the poll base address
				ReadWriteMultipleRegistersRequest readWrite = new ReadWriteMultipleRegistersRequest(item.SlaveAddress,
					(ushort)(4 + (item.IndexPoll * 100)),
					item.PointsToQuery,
					(ushort)(item.IndexPoll * 100),
					writeRegisterData);

				// Write 1 to the poll base address
				WriteMultipleRegistersRequest writeRequest = new WriteMultipleRegistersRequest(item.SlaveAddress, readWrite.WriteRequest.StartAddress, writeRegisterData);

				ApplicationLogger.Instance.LogDEBUGInformation(string.Format("QueryPollStep2 {0} for {1}:WriteRequest2", item.IndexPoll, item.Code));
				item.modbusMaster.ExecuteCustomMessage<WriteMultipleRegistersResponse>(writeRequest);

                DateTime stopTime = DateTime.Now;
                ApplicationLogger.Instance.LogDEBUGInformation(string.Format("QueryPollStep2({0}):{1} ms", item.Code, (stopTime - startTime).TotalMilliseconds));

				return true;
			}
			catch (Exception e)
			{
                ApplicationLogger.Instance.LogERRORInformation(e.Message);
                return false;
			}
		}

		/// <summary>
		/// Third mailbox phase: reads the answer registers from slot base + 4. Returns null on
		/// cancellation or on an exception, so callers must check the response for null.
		/// </summary>
		public static ReadHoldingInputRegistersResponse QueryPollStep3(QueryItem item, CancellationTokenSource cancelToken)
		{
			try
			{
                DateTime startTime = DateTime.Now;
                
				RegisterCollection writeRegisterData = new RegisterCollection(new ushort[] { 1 });

				// Read the response registers and write 1 register to the poll base address
				ReadWriteMultipleRegistersRequest readWrite = new ReadWriteMultipleRegistersRequest(item.SlaveAddress,
					(ushort)(4 + (item.IndexPoll * 100)),
					item.PointsToQuery,
					(ushort)(item.IndexPoll * 100),
					writeRegisterData);

                ApplicationLogger.Instance.LogDEBUGInformation(string.Format("QueryPollStep3 {0} for {1}:ReadRequest", item.IndexPoll, item.Code));
				if (cancelToken.IsCancellationRequested)
				{
                    return null;
				}

				ReadHoldingInputRegistersResponse response = item.modbusMaster.ExecuteCustomMessage<ReadHoldingInputRegistersResponse>(readWrite.ReadRequest);
                ApplicationLogger.Instance.LogDEBUGInformation(string.Format("QueryPollStep3 {0} for {1}:Done", item.IndexPoll, item.Code));

                DateTime stopTime = DateTime.Now;
                ApplicationLogger.Instance.LogDEBUGInformation(string.Format("QueryPollStep3({0}):{1} ms", item.Code, (stopTime - startTime).TotalMilliseconds));

				return response;
			}
			catch (Exception e)
			{
                ApplicationLogger.Instance.LogERRORInformation(e.Message);
                return null;
			}
		}

		/// <summary>
		/// Runs the three mailbox phases over all items. Each phase starts one task per item and
		/// waits up to 5 seconds before the next phase starts. The responses are then stored back
		/// into the items. Returns false only if a wait throws.
		/// </summary>
		public static bool QueryPolls(ref QueryItem[] pollItems, CancellationTokenSource cancelToken)
		{
			Task<bool>[] tasks = new Task<bool>[pollItems.Length];
			for (int i = 0; i < pollItems.Length; i++)
			{
				// The item travels as the task state instead of being captured through the loop
				// variable i, so each task works on its own item.
				tasks[i] = Task<bool>.Factory.StartNew((obj) => QueryPollStep1(((dynamic)obj).obj, cancelToken), new DataObj<QueryItem>(pollItems[i]));
			}

			try
			{
				// WaitAll throws only for a faulted or cancelled task. The step methods catch
				// their own exceptions and report failure as false or null.
				Task.WaitAll(tasks, 5000);
			}
			catch (Exception e)
			{
                ApplicationLogger.Instance.LogERRORInformation(e.Message);
                return false;
			}

			Task<bool>[] tasks2 = new Task<bool>[pollItems.Length];
			for (int i = 0; i < pollItems.Length; i++)
			{
				tasks2[i] = Task<bool>.Factory.StartNew((obj) => QueryPollStep2(((dynamic)obj).obj, cancelToken), new DataObj<QueryItem>(pollItems[i]));
			}

			try
			{
				Task.WaitAll(tasks2, 5000);
			}
			catch (Exception e)
			{
                ApplicationLogger.Instance.LogERRORInformation(e.Message);
                return false;
			}

			Task<ReadHoldingInputRegistersResponse>[] tasks3 = new Task<ReadHoldingInputRegistersResponse>[pollItems.Length];
			for (int i = 0; i < pollItems.Length; i++)
			{
				tasks3[i] = Task<ReadHoldingInputRegistersResponse>.Factory.StartNew((obj) => QueryPollStep3(((dynamic)obj).obj, cancelToken), new DataObj<QueryItem>(pollItems[i]));
			}

			try
			{
				Task.WaitAll(tasks3, 5000);
			}
			catch (Exception e)
			{
                ApplicationLogger.Instance.LogERRORInformation(e.Message);
                return false;
			}

			for (int i = 0; i < pollItems.Length; i++)
			{
				// Result blocks until that task finishes, even when the 5-second wait ended first.
				pollItems[i].Response = tasks3[i].Result;
			}

            return true;
		}

		/// <summary>
		/// Sends one command through a command mailbox. It writes 105, the channel, the command
		/// code and 0 after the slot base, writes 1 to the base, then reads the answer into
		/// item.Response. The answer is read from 1004 plus index times 100, a fixed base
		/// independent of RegisterAddress.CommandPoll. Returns true when all three messages
		/// complete without an exception; the answer is not inspected.
		/// </summary>
		public static bool CommandPoll(ref CommandItem item, CancellationTokenSource cancelToken)
		{
			try
			{
                DateTime startTime = DateTime.Now;
                
				RegisterCollection writeRegisterData = new RegisterCollection(new ushort[] { 1 });

				// Command block: 105, CH, command code, 0
				RegisterCollection queryInformationBlock = new RegisterCollection(new ushort[] { 105, item.Channel, (ushort)item.Code, 0 });

				// Command Interface
				// Read the response registers and write 1 register to the poll base address
				ReadWriteMultipleRegistersRequest readWrite = new ReadWriteMultipleRegistersRequest(item.SlaveAddress,
					(ushort)(1004 + (item.IndexPoll * 100)),
					item.PointsToQuery,
					(ushort)(RegisterAddress.CommandPoll + (item.IndexPoll * 100)),
					writeRegisterData);

				// Write the command block after the poll base address
				WriteMultipleRegistersRequest writeRequest = new WriteMultipleRegistersRequest(item.SlaveAddress,
					(ushort)(readWrite.WriteRequest.StartAddress + 1),
					queryInformationBlock);
                
				ApplicationLogger.Instance.LogDEBUGInformation(string.Format("CommandPollStep1 {0} for {1}:WriteRequest1", item.IndexPoll, item.Code));
                // Cancellation is checked only here. Once the block has been written, the trigger
                // and the read always follow.
                if (cancelToken.IsCancellationRequested)
                {
                    return false;
                }
                item.modbusMaster.ExecuteCustomMessage<WriteMultipleRegistersResponse>(writeRequest);

				// Write 1 to the poll base address
				writeRequest = new WriteMultipleRegistersRequest(item.SlaveAddress, readWrite.WriteRequest.StartAddress, writeRegisterData);

				ApplicationLogger.Instance.LogDEBUGInformation(string.Format("CommandPollStep2 {0} for {1}:WriteRequest2", item.IndexPoll, item.Code));
				item.modbusMaster.ExecuteCustomMessage<WriteMultipleRegistersResponse>(writeRequest);

				ApplicationLogger.Instance.LogDEBUGInformation(string.Format("CommandPollStep3 {0} for {1}:ReadRequest", item.IndexPoll, item.Code));
				item.Response = item.modbusMaster.ExecuteCustomMessage<ReadHoldingInputRegistersResponse>(readWrite.ReadRequest);

				DateTime stopTime = DateTime.Now;
				ApplicationLogger.Instance.LogDEBUGInformation(string.Format("CommandPoll({0}):{1} ms", item.Code, (stopTime - startTime).TotalMilliseconds));

				return true;
			}
			catch (Exception e)
			{
                ApplicationLogger.Instance.LogERRORInformation(e.Message);
                return false;
			}
		}

		#endregion Basic Command

		#region Command TPPLMW800

		public bool AcknowledgeAlarm(ModbusMaster master)
		{
			// Channel 0 addresses the whole system. Acknowledge uses command slot 0 and reset uses
			// slot 1, so the two never share a mailbox.
			CommandItem item = new CommandItem { Channel = 0, Code = CommandCode.AcknowledgeAlarm, PointsToQuery = 1, SlaveAddress = SlaveAddress, modbusMaster = master, IndexPoll = 0 };
			return CommandPoll(ref item, CancelToken);
		}

		public bool ResetAlarm(ModbusMaster master)
		{
			CommandItem item = new CommandItem { Channel = 0, Code = CommandCode.ResetAlarm, PointsToQuery = 1, SlaveAddress = SlaveAddress, modbusMaster = master, IndexPoll = 1 };
			return CommandPoll(ref item, CancelToken);
		}

		public bool SetInhibit(byte channel, ModbusMaster master)
		{
			// (channel + channel) % 10 gives only even slots, 0 to 8. For example, channel 7 gives
			// 14 % 10 = 4, so channels 2 and 7 share slot 4.
			CommandItem item = new CommandItem { Channel = channel, Code = CommandCode.SetInhibit, PointsToQuery = 1, SlaveAddress = SlaveAddress, modbusMaster = master, IndexPoll = (byte)((channel + channel) % MaxCommandPoll) };
			return CommandPoll(ref item, CancelToken);
		}

		public bool Clearinhibit(byte channel, ModbusMaster master)
		{
			// Uses the same slot formula as SetInhibit, so setting and clearing inhibit for one
			// channel share a slot.
			CommandItem item = new CommandItem { Channel = channel, Code = CommandCode.Clearinhibit, PointsToQuery = 1, SlaveAddress = SlaveAddress, modbusMaster = master, IndexPoll = (byte)((channel + channel) % MaxCommandPoll) };
			return CommandPoll(ref item, CancelToken);
		}

		/// <summary>
		/// Alternative cycle to Poll. Device and sensor details are re-queried only when the online
		/// list changed, and mA channels are read as one block. Every other enabled channel goes
		/// through UpdateCells. The result is left in RealTimeDataList without raising
		/// DataReceived.
		/// </summary>
		public void UpdateData(ModbusMaster modbusMaster)
		{
			QuerySystemInformation(modbusMaster);
			UpdateSystemStatus(modbusMaster);
			UpdateChannelStatus(modbusMaster);

			if (ChannelChanged)
			{
				for (int i = 0; i < EnabledChannel.Count; i++)
				{
					byte channel = EnabledChannel[i];
					if (DeviceList[channel].DeviceChanged)
					{
						DeviceList[channel].QueryDeviceInformation(modbusMaster, SlaveAddress, CancelToken);
					}

					for (int j = 0; j < DeviceList[channel].SensorList.Count; j++)
					{
						// The key puts the one-based sensor number in the high byte and the
						// channel in the low byte. For example, channel 12 with sensor index 2
						// gives (3 << 8) + 12 = 780.
						ushort sensorKey = (ushort)(((j + 1) << 8) + channel);

						if (DeviceList[channel].SensorList[j].SensorChanged)
						{
							DeviceList[channel].SensorList[j].QuerySensorInformation(modbusMaster, SlaveAddress, sensorKey, CancelToken);
						}
					}
				}
			}

			// One enabled mA channel is enough to read all eight mA channels together.
			if (EnabledChannel.Exists(t => DeviceList[t].DeviceType == MeshDeviceType.mA))
			{
				UpdateAnimation_mA(modbusMaster, SlaveAddress, 1, 8);
				UpdateChannelSignal_mA(modbusMaster, SlaveAddress, 1, 8);
			}

			UpdateCells(modbusMaster, EnabledChannel.FindAll(t => DeviceList[t].DeviceType != MeshDeviceType.mA));

			RealTimeDataList.Clear();

			for (int i = 0; i < EnabledChannel.Count; i++)
			{
				byte channel = EnabledChannel[i];
                raeinstrument.InstrumentRealtimeInfo data = ConvertDevice2Proto(DeviceList[channel]);
				if (data != null)
				{
					RealTimeDataList.Add(data);
				}
			}
		}

		/// <summary>
		/// Splits the channel list into runs of consecutive numbers to cut the number of requests.
		/// Animation reads take up to 4 channels (64 registers), signal reads up to 2 (64
		/// registers) and status reads up to 3 (60 registers). For example, [9,10,11,12,13,20]
		/// gives animation reads 9–12, 13 and 20; signal reads 9–10, 11–12, 13 and 20; and status
		/// reads 9–11, 12–13 and 20.
		/// </summary>
		private void UpdateCells(ModbusMaster modbusMaster, List<byte> wirelessDevices)
		{
            int cellStart = 0;
            while (cellStart < wirelessDevices.Count)
            {
                byte channel = wirelessDevices[cellStart];
                byte numberOfCell = 1;

                // Support update up to aggregate four cells
                for (int i = 1; i < 4; i++)
                {
                    if ((i + cellStart) >= wirelessDevices.Count)
                    {
                        break;
                    }

                    // A run ends at the first gap in channel numbers. This relies on the list
                    // being in ascending order, as EnabledChannel is.
                    if (wirelessDevices[cellStart + i] != (channel + i))
                    {
                        break;
                    }

                    numberOfCell++;
                }

                // Animation
                UpdateAnimation(modbusMaster, SlaveAddress, channel, numberOfCell);
                cellStart += numberOfCell;
            }

            cellStart = 0;
            while (cellStart < wirelessDevices.Count)
            {
                byte channel = wirelessDevices[cellStart];
                byte numberOfCell = 1;

                // Support update up to aggregate two cells
                for (int i = 1; i < 2; i++)
                {
                    if ((i + cellStart) >= wirelessDevices.Count)
                    {
                        break;
                    }

                    if (wirelessDevices[cellStart + i] != (channel + i))
                    {
                        break;
                    }

                    numberOfCell++;
                }

                // Signal
                UpdateChannelSignal(modbusMaster, SlaveAddress, channel, numberOfCell);
                cellStart += numberOfCell;
            }

            cellStart = 0;
            while (cellStart < wirelessDevices.Count)
            {
                byte channel = wirelessDevices[cellStart];
                byte numberOfCell = 1;

                // Support update up to aggregate three cells
                for (int i = 1; i < 3; i++)
                {
                    if ((i + cellStart) >= wirelessDevices.Count)
                    {
                        break;
                    }

                    if (wirelessDevices[cellStart + i] != (channel + i))
                    {
                        break;
                    }

                    numberOfCell++;
                }

                // Wireless status
                UpdateWirelessStatus(modbusMaster, SlaveAddress, channel, numberOfCell);
                cellStart += numberOfCell;
            }
		}

		/// <summary>
		/// One full polling cycle. With bStart true it refreshes the status and the changed
		/// devices, reads the data of unchanged devices, builds RealTimeDataList and raises
		/// DataReceived unless cancelled. With bStart false it reports everything offline instead.
		/// Returns true when any enabled device or sensor was flagged changed at the start of the
		/// cycle.
		/// </summary>
		public bool Poll(ModbusMaster modbusMaster, bool bStart)
		{
            List<byte> devicesChanged = new List<byte>();

			try
			{
				if (bStart)
				{
					QuerySystemInformation(modbusMaster);
					UpdateSystemStatus(modbusMaster);
					UpdateChannelStatus(modbusMaster);

					for (int i = 0; i < EnabledChannel.Count; i++)
					{
						// A channel counts as changed if the device or any of its sensors is
						// flagged.
						bool bChanged = false;
						byte channel = EnabledChannel[i];
						if (DeviceList[channel].DeviceChanged)
						{
                            bChanged = true;
						}

						for (int j = 0; j < DeviceList[channel].SensorList.Count; j++)
						{
							if (DeviceList[channel].SensorList[j].SensorChanged)
							{
                                bChanged = true;
								break;
							}
						}

                        if (bChanged)
                        {
                            devicesChanged.Add(channel);
                        }
					}

                    if(devicesChanged.Count > 0)
                    {
                        ApplicationLogger.Instance.LogINFOString( string.Format("Devices changed: {0}", devicesChanged.Count));
                    }

                    List<byte> nonWirelessDevicesChanged = null;
                    if (devicesChanged.Count > 0)
                    {
                        // Every changed non-wireless channel is queried in this cycle. If all
                        // changed channels are wireless, only the first is queried, so wireless
                        // devices are brought in one per call.
                        nonWirelessDevicesChanged = devicesChanged.FindAll(t => DeviceList[t].DeviceType != MeshDeviceType.Wireless);
                        if (nonWirelessDevicesChanged != null && nonWirelessDevicesChanged.Count > 0)
                        {
                            for (int i = 0; i < nonWirelessDevicesChanged.Count; i++)
                            {
                                QueryDeviceBasicInfo(modbusMaster, nonWirelessDevicesChanged[i]);
                            }
                        }
                        else
                        {
                            QueryDeviceBasicInfo(modbusMaster, devicesChanged[0]);
                        }
                    }

                    // Recomputed after the queries above, so any flags those queries cleared take
                    // effect in this same cycle.
                    List<byte> devicesNotChanged = new List<byte>();
                    for (int i = 0; i < EnabledChannel.Count; i++)
                    {
                        bool bChanged = false;
                        byte channel = EnabledChannel[i];
                        if (DeviceList[channel].DeviceChanged)
                        {
                            bChanged = true;
                        }

                        for (int j = 0; j < DeviceList[channel].SensorList.Count; j++)
                        {
                            if (DeviceList[channel].SensorList[j].SensorChanged)
                            {
                                bChanged = true;
                                break;
                            }
                        }

                        if (!bChanged)
                        {
                            devicesNotChanged.Add(channel);
                        }
                    }

                    List<byte> mADevices = devicesNotChanged.FindAll(t => DeviceList[t].DeviceType == MeshDeviceType.mA);
                    if (mADevices != null && mADevices.Count > 0)
                    {
                        UpdateAnimation_mA(modbusMaster, SlaveAddress, 1, 8);
                        UpdateChannelSignal_mA(modbusMaster, SlaveAddress, 1, 8);
                    }

                    // Find returns 0 when there is no match, and channel numbers start at 1, so a
                    // value above 0 means the met channel is present.
                    byte prisarenMetDevice = devicesNotChanged.Find(t => DeviceList[t].DeviceType == MeshDeviceType.PRISARENMet);
                    if (prisarenMetDevice > 0)
                    {
                        UpdateAnimation(modbusMaster, SlaveAddress, prisarenMetDevice, 1);
                        UpdateChannelSignal(modbusMaster, SlaveAddress, prisarenMetDevice, 1);
                        UpdateWirelessStatus(modbusMaster, SlaveAddress, prisarenMetDevice, 1);
                    }

                    List<byte> wirelessDevices = devicesNotChanged.FindAll(t => DeviceList[t].DeviceType == MeshDeviceType.Wireless);

                    if (wirelessDevices == null)
                    {
                        wirelessDevices = new List<byte>();
                    }

                    UpdateCells(modbusMaster, wirelessDevices);
                    
					RealTimeDataList.Clear();

                    // The controller record collects the sensors of all unchanged non-wireless
                    // channels. Wireless channels get records of their own.
                    raeinstrument.InstrumentRealtimeInfo systemData = GetSystemInfoRecord();

					// Conver Channel 1 to 73 to PRISARENInstrument
                    for (int i = 0; i < devicesNotChanged.Count; i++)
                    {
                        byte channel = devicesNotChanged[i];
						raeinstrument.InstrumentRealtimeInfo data = ConvertDevice2Proto(DeviceList[channel]);

                        // A null result means the device is not ready or one of its sensors still
                        // needs its details queried. The channel is left out of this cycle.
                        if(data == null)
                        {
                            ApplicationLogger.Instance.LogINFOString(string.Format("Failed to ConvertDevice2Proto:{0}", channel));                            
                        }
                        else if (DeviceList[channel].DeviceType == MeshDeviceType.Wireless)
                        {
                            RealTimeDataList.Add(data);
						}
                        else // Combine all Sensors to the System data
						{
                            for (int j = 0;  j < data.record_info.sensor_record_info.Count();  j++)
                            {
                                systemData.record_info.sensor_record_info.Add(data.record_info.sensor_record_info[j]);
                            }
						}
					}

                    //Convert Overall as System data
                    RealTimeDataList.Add(systemData);

                    // Add all offline info
                    for (int i = 0; i < OfflineChannel.Count; i++)
                    {
                        // Offline channels are no longer in EnabledChannel, so they never reach
                        // devicesNotChanged. Only wireless ones are added here, with their last
                        // known data marked inactive.
                        byte channel = OfflineChannel[i];

                        if (DeviceList[channel].DeviceType == MeshDeviceType.Wireless)
                        {
                            raeinstrument.InstrumentRealtimeInfo data = ConvertDevice2Proto(DeviceList[channel]);

                            if (data == null)
                            {
                                continue;
                            }

                            data.basic_info.device_active = raeinstrument.DeviceActive.INACTIVE;
                            data.basic_info.is_active = false;

                            RealTimeDataList.Add(data);
                        }
                    }

					// On cancellation the event is not raised, but the change result is still
					// returned.
					if (CancelToken.IsCancellationRequested)
					{
                        return (devicesChanged.Count > 0);
					}

					DataReceived(this, RealTimeDataList);
				}
				else
				{
					SetInstrumentOffline();
				}

                return (devicesChanged.Count > 0);
            }
			catch (Exception e)
			{
                ApplicationLogger.Instance.LogERRORInformation(e.Message);
				// The exception is logged and rethrown unchanged, so the caller decides how to
				// handle it.
				throw;
			}
		}

        public void QueryDeviceBasicInfo(ModbusMaster modbusMaster, byte channel)
        {
            // A device whose information can't be read is not ready, so it is not reported.
            if (DeviceList[channel].DeviceChanged && !DeviceList[channel].QueryDeviceInformation(modbusMaster, SlaveAddress, CancelToken))
            {
                return;
            }

            // Relay devices are reported with no sensors. Their sensor count and list are reset
            // before they are marked ready.
            if (DeviceList[channel].IsWirelessRelay)
            {
                ApplicationLogger.Instance.LogINFOString(string.Format("{0} = {1}", DeviceList[channel].SerialNumber, DeviceList[channel].SensorCount));
                DeviceList[channel].SensorCount = 0;
                DeviceList[channel].SensorList.Clear();
                DeviceList[channel].SensorList = new List<Sensor>();

                DeviceList[channel].DataReady = true;
                
                return;
            }

            for (int j = 0; j < DeviceList[channel].SensorList.Count; j++)
            {
                ushort sensorKey = (ushort)(((j + 1) << 8) + channel);

                if (DeviceList[channel].SensorList[j].SensorChanged)
                {
                    DeviceList[channel].SensorList[j].QuerySensorInformation(modbusMaster, SlaveAddress, sensorKey, CancelToken);
                }
            }

            // Only after this flag is set does ConvertDevice2Proto produce a record for the
            // device.
            DeviceList[channel].DataReady = true;
        }

		/// <summary>
		/// Replaces RealTimeDataList with an inactive controller record plus an inactive record for
		/// each enabled wireless channel that can be converted, then raises DataReceived.
		/// </summary>
		public void SetInstrumentOffline()
		{
			RealTimeDataList.Clear();

			raeinstrument.InstrumentRealtimeInfo systemData = GetSystemInfoRecord();
			systemData.basic_info.device_active = raeinstrument.DeviceActive.INACTIVE;
			systemData.basic_info.is_active = false;
			RealTimeDataList.Add(systemData);

			for (int i = 0; i < EnabledChannel.Count; i++)
			{
                try
                {
                    byte channel = EnabledChannel[i];
                    if (DeviceList[channel].DeviceType != MeshDeviceType.Wireless)
                    {
                        continue;
                    }

                    raeinstrument.InstrumentRealtimeInfo data = ConvertDevice2Proto(DeviceList[channel]);

                    if (data == null)
                    {
                        continue;
                    }

                    data.basic_info.device_active = raeinstrument.DeviceActive.INACTIVE;
                    data.basic_info.is_active = false;

                    RealTimeDataList.Add(data);
                }
                catch
                {
                }
			}

			DataReceived(this, RealTimeDataList);
		}

		/// <summary>
		/// Builds the record for one channel from its device and sensor fields. Returns null when
		/// the device is not ready or any of its sensors is still flagged changed, so a channel is
		/// reported only once all of its details are in.
		/// </summary>
		public raeinstrument.InstrumentRealtimeInfo ConvertDevice2Proto(MeshDevice dev)
		{
			if (!dev.DataReady)
			{
				return null;
			}

			raeinstrument.InstrumentRealtimeInfo info = new raeinstrument.InstrumentRealtimeInfo();

			raeinstrument.InstrumentCommonInfo common = new raeinstrument.InstrumentCommonInfo();
			common.serial_number = dev.SerialNumber;
			common.product_name = dev.Name;
			common.product_id = dev.DeviceID;
			common.product_type = 2;
			common.is_from_app = false;
			common.firmware_version = dev.FirmwareVersion;
			common.sensor_version = dev.SensorVersion;

            // Convert Name to DeviceId if RCM not setting them
			if (common.product_id == 0)
			{
				if (common.product_name.Equals("MeshGuard"))
				{
					common.product_id = (uint)PrisarenInstrumentType.IT_LAM_OEM;
				}
				else if (common.product_name.Equals("RigRat Diffusion") || common.product_name.Equals("LAM Diffusion"))
				{
					common.product_id = (uint)PrisarenInstrumentType.IT_RIGRAT_DIFF;
				}
				else if (common.product_name.Equals("RigRat Pump") || common.product_name.Equals("LAM Pumped"))
				{
					common.product_id = (uint)PrisarenInstrumentType.IT_RIGRAT_PUMP;
				}
				else if (common.product_name.Contains("MultiPRISAREN"))
				{
					common.product_id = (uint)PrisarenInstrumentType.IT_MULTIRAE;
				}
				else if (common.product_name.Contains("PRISARENPoint Router"))
				{
					common.product_id = (uint)PrisarenInstrumentType.IT_RAEPOINT_FIXED;
				}
				else if (common.product_name.Contains("PRISARENPoint Remote"))
				{
					common.product_id = (uint)PrisarenInstrumentType.IT_RAEPOINT_REMOTE;
				}
				else
				{
					common.product_id = (uint)PrisarenInstrumentType.IT_LAM_OEM;
                    UpdateStatus(NotificationType.MSG_TYPE_WARNING, string.Format("Unknown device name {0}", common.product_name));
				}
			}

			info.common_info = common;

			raeinstrument.InstrumentRealtimeBaiscInfo basic = new raeinstrument.InstrumentRealtimeBaiscInfo();
			basic.data_interval = DataInterval;
			basic.is_active = dev.ChannelStatus[StatusID.ChannelOnline];
			basic.device_active = raeinstrument.DeviceActive.ACTIVE;
			basic.from_protocol = (int)InstrumentProtocolType.IPT_system;
			basic.device_update = raeinstrument.DeviceUpdate.UPDATE;

			info.basic_info = basic;

			raeinstrument.InstrumentRecordInfo record = new raeinstrument.InstrumentRecordInfo();
			record.gmt_timestamp = (long)(int)(dev.LastUpdateTime - DateTime.Parse("1970-01-01 00:00:00")).TotalSeconds;
			record.instrument_fault_status = 0;
			// Power packs the power type in the high byte and the battery percentage in the low
			// byte. For example, 0x0150 gives type 1 and 80 percent.
			record.power_type = (uint)dev.Power >> 8;
            record.instrument_alarm_status = (dev.Status & (ushort)raeinstrument.DeviceAlarmStatus.DEVICE_STATUS_BATTERY_LOW) > 0 ? (uint)raeinstrument.InstrumentRecordInfo.AlarmBitMask.Instrument_Alarm_BatteryLow : 0;
			record.hardware_info = (uint)raeinstrument.InstrumentRecordInfo.HardwareInfoBitMask.Hardware_HasBatteryPercent;
            record.battery_percent = dev.Power & 0xff;

			// GPS
			if (dev.HaveGPS && dev.GpsX != 0 && dev.GpsY != 0 && dev.GpsX != -1 && dev.GpsY != -1)
			{
				record.hardware_info += (uint)raeinstrument.InstrumentRecordInfo.HardwareInfoBitMask.Hardware_HasGPS;
				record.gps_data = new raeinstrument.GpsData { lat = dev.GpsX, lng = dev.GpsY };
			}

			record.radio_data = new raeinstrument.RadioData();
			record.radio_data.channel_id = 0;
			record.radio_data.radio_id = dev.EUID;
			record.radio_data.rf_signal = dev.RcmSignal;
			record.radio_data.serial_number = string.Format("{0}", this.SerialNumber);

			// A non-zero parent address means a mesh link. When a device whose EUID equals the
			// parent address is found, the radio serial shown becomes that parent's serial instead
			// of the controller's.
			if (dev.ParentAddress > 0)
			{
				record.hardware_info += (uint)raeinstrument.InstrumentRecordInfo.HardwareInfoBitMask.Hardware_HasZigbee;
				record.zigbee_data = new raeinstrument.ZigbeeData();
				record.zigbee_data.signal = dev.RcmSignal;
				record.zigbee_data.parent_id = dev.ParentAddress;

				MeshDevice parentDevice = DeviceList.Values.ToList().Find(t => t.EUID == dev.ParentAddress);
				if (parentDevice != null)
				{
					record.radio_data.serial_number = parentDevice.SerialNumber;
				}
			}

            if (record.radio_data.serial_number.Length > 23)
            {
                record.radio_data.serial_number = record.radio_data.serial_number.Substring(0, 23);
            }

            // Each of the four fault bits in the device status adds its own fault entry, so
            // several can appear at once.
            if ((dev.Status & (ushort)raeinstrument.DeviceAlarmStatus.DEVICE_STATUS_COMMUNICATION_FAILED) > 0)
			{
                raeinstrument.InstrumentRecordInfo.FaultStatus faultStatus = new raeinstrument.InstrumentRecordInfo.FaultStatus();
                faultStatus.fault_status = (uint)raeinstrument.InstrumentRecordInfo.FaultStatusBitMask.Instrument_Fault_CommunicationError;
				record.fault_status_array.Add(faultStatus);
			}

            if ((dev.Status & (ushort)raeinstrument.DeviceAlarmStatus.DEVICE_STATUS_PUMP_ERROR) > 0)
            {
                raeinstrument.InstrumentRecordInfo.FaultStatus faultStatus = new raeinstrument.InstrumentRecordInfo.FaultStatus();
                faultStatus.fault_status = (uint)raeinstrument.InstrumentRecordInfo.FaultStatusBitMask.Instrument_Fault_PumpError;
                record.fault_status_array.Add(faultStatus);
            }

            if ((dev.Status & (ushort)raeinstrument.DeviceAlarmStatus.DEVICE_STATUS_TECH_ERROR) > 0)
			{
                raeinstrument.InstrumentRecordInfo.FaultStatus faultStatus = new raeinstrument.InstrumentRecordInfo.FaultStatus();
                faultStatus.fault_status = (uint)raeinstrument.InstrumentRecordInfo.FaultStatusBitMask.Instrument_Fault_SensorError;
				record.fault_status_array.Add(faultStatus);
			}

            if ((dev.Status & (ushort)raeinstrument.DeviceAlarmStatus.DEVICE_STATUS_EXPIRED) > 0)
            {
                raeinstrument.InstrumentRecordInfo.FaultStatus faultStatus = new raeinstrument.InstrumentRecordInfo.FaultStatus();
                faultStatus.fault_status = (uint)raeinstrument.InstrumentRecordInfo.FaultStatusBitMask.Instrument_Fault_SensorExpired;
                record.fault_status_array.Add(faultStatus);
            }

			// The high byte of the device status carries the alarm code. The multiple-alarm bit,
			// when set, replaces the masked value.
			byte sw = (byte)(dev.Status >> 8);
			record.app_alarm = (uint)(sw & (byte)raeinstrument.DeviceAlarmStatus.DEVICE_STATUS_UNKNOWN);
            if ((sw & (ushort)raeinstrument.DeviceAlarmStatus.DEVICE_STATUS_MULTIPLE_ALARM) > 0)
			{
                record.app_alarm = (uint)raeinstrument.DeviceAlarmStatus.DEVICE_STATUS_MULTIPLE_ALARM;
			}

			for (int i = 0; i < dev.SensorCount; i++)
			{
				if (dev.SensorList[i].SensorChanged)
				{
					return null;
				}

				raeinstrument.SensorRecordInfo sc = new raeinstrument.SensorRecordInfo();

				sc.common_info = new raeinstrument.SensorCommonInfo();
				sc.common_info.sensor_name = dev.SensorList[i].GasName;
				sc.common_info.sensor_id = dev.SensorList[i].SensorID;
				sc.common_info.unit_name = dev.SensorList[i].GasUnit;
				sc.common_info.unit_id = dev.SensorList[i].UnitID;

				// A sensor ID of 0 falls back to the upper-cased gas name in SensorIdMap. An
				// unknown name keeps 0 and raises a warning.
				if (sc.common_info.sensor_id == 0)
				{
					string name = dev.SensorList[i].GasName.ToUpper();
					if (this.SensorIdMap.ContainsKey(name))
					{
						sc.common_info.sensor_id = SensorIdMap[name];
					}
					else
					{
						UpdateStatus(NotificationType.MSG_TYPE_WARNING, string.Format("Unknown sensor name {0}", sc.common_info.sensor_name));
					}
				}

				// Unit names are matched with exact case. "ppm" maps to 0 itself, so it stays 0
				// and raises no warning.
				if (sc.common_info.unit_id == 0)
				{
					string name = dev.SensorList[i].GasUnit;					
					if (this.UnitIdMap.ContainsKey(name))
					{
						sc.common_info.unit_id = UnitIdMap[name];                        
					}
					else
					{
						UpdateStatus(NotificationType.MSG_TYPE_WARNING, string.Format("Unknown Unit name {0}", name));
					}
				}

				sc.common_info.decimal_point = dev.SensorList[i].DecimalPoint;

                // Version 1 devices send a status bitmask that is reduced to one alarm value.
                // Other versions send the value already in the record's form.
                if(dev.SensorVersion == 1)
                { 
                    sc.sensor_alarm_status = (uint)ConvertSensorStatus(dev.SensorList[i].Status);
                }
                else
                {
                    sc.sensor_alarm_status = dev.SensorList[i].Status;
                }
				sc.reading = dev.SensorList[i].Reading;
				sc.sensor_detection_mode = dev.SensorList[i].DetectionMode;
				sc.voc_gas_index = dev.SensorList[i].MeasurmentGasID;

				raeinstrument.SensorLimitInfo limit = new raeinstrument.SensorLimitInfo();

				// Each alarm limit is added only when it is positive, and each adds its own bit to
				// the mask.
				if (dev.SensorList[i].Alarm1 > 0)
				{
					limit.limit_mask += (int)raeinstrument.SensorLimitInfo.LimitMaskBitMask.Limit_HasLowLimit;
					raeinstrument.SensorLimit limit1 = new raeinstrument.SensorLimit();
					limit1.name = "low";
					limit1.limit_value = dev.SensorList[i].Alarm1;
					limit.limit_value.Add(limit1);
				}

				if (dev.SensorList[i].Alarm2 > 0)
				{
					limit.limit_mask += (int)raeinstrument.SensorLimitInfo.LimitMaskBitMask.Limit_HasHighLimit;
					raeinstrument.SensorLimit limit2 = new raeinstrument.SensorLimit();
					limit2.name = "high";
					limit2.limit_value = dev.SensorList[i].Alarm2;
					limit.limit_value.Add(limit2);
				}

				if (dev.SensorList[i].OverRange > 0)
				{
					limit.limit_mask += (int)raeinstrument.SensorLimitInfo.LimitMaskBitMask.Limit_HasOverLimit;
					raeinstrument.SensorLimit limit3 = new raeinstrument.SensorLimit();
					limit3.name = "over";
					limit3.limit_value = dev.SensorList[i].OverRange;
					limit.limit_value.Add(limit3);
				}

				if (dev.SensorList[i].StelAlarm > 0)
				{
					limit.limit_mask += (int)raeinstrument.SensorLimitInfo.LimitMaskBitMask.Limit_HasSTELLimit;
					raeinstrument.SensorLimit limit4 = new raeinstrument.SensorLimit();
					limit4.name = "stel";
					limit4.limit_value = dev.SensorList[i].StelAlarm;
					limit.limit_value.Add(limit4);
				}

				if (dev.SensorList[i].TwaAlarm > 0)
				{
					limit.limit_mask += (int)raeinstrument.SensorLimitInfo.LimitMaskBitMask.Limit_HasTWALimit;
					raeinstrument.SensorLimit limit5 = new raeinstrument.SensorLimit();
					limit5.name = "twa";
					limit5.limit_value = dev.SensorList[i].TwaAlarm;
					limit.limit_value.Add(limit5);
				}

				if (dev.SensorList[i].LowlowAlarm > 0)
				{
					limit.limit_mask += (int)raeinstrument.SensorLimitInfo.LimitMaskBitMask.Limit_HasLowLowLimit;
					raeinstrument.SensorLimit limit6 = new raeinstrument.SensorLimit();
					limit6.name = "lowlow";
					limit6.limit_value = dev.SensorList[i].LowlowAlarm;
					limit.limit_value.Add(limit6);
				}

				if (dev.SensorList[i].Alarm3 > 0)
				{
					limit.limit_mask += (int)raeinstrument.SensorLimitInfo.LimitMaskBitMask.Limit_HasHighHighLimit;
					raeinstrument.SensorLimit limit7 = new raeinstrument.SensorLimit();
					limit7.name = "highhigh";
					limit7.limit_value = dev.SensorList[i].Alarm3;
					limit.limit_value.Add(limit7);
				}

                // Full-scale and zero-scale limits are added when they exceed -0.1, so a value of
                // 0 is still reported. The OR keeps the over-limit bit set once even if OverRange
                // already set it, while both "over" entries are added to the list.
                if (dev.SensorList[i].FullScale > -0.1)
                {
                    limit.limit_mask |= (int)raeinstrument.SensorLimitInfo.LimitMaskBitMask.Limit_HasOverLimit;
                    raeinstrument.SensorLimit limit8 = new raeinstrument.SensorLimit();
                    limit8.name = "over";
                    limit8.limit_value = dev.SensorList[i].FullScale;
                    limit.limit_value.Add(limit8);
                }

                if (dev.SensorList[i].ZeroScale > -0.1)
                {
                    limit.limit_mask += (int)raeinstrument.SensorLimitInfo.LimitMaskBitMask.Limit_HasZeroScaleLimit;
                    raeinstrument.SensorLimit limit9 = new raeinstrument.SensorLimit();
                    limit9.name = "zeroscale";
                    limit9.limit_value = dev.SensorList[i].ZeroScale;
                    limit.limit_value.Add(limit9);
                }

				sc.limit_info = limit;

				record.sensor_record_info.Add(sc);
			}

			info.record_info = record;

			return info;
		}

		#endregion Command TPPLMW800

		#region Event

		/// <summary>
		/// Raised by ConvertDevice2Proto with a warning for unknown product, sensor or unit names.
		/// </summary>
		public event NotificationHandler UpdateStatus;

		/// <summary>
		/// Raised by Poll and SetInstrumentOffline with RealTimeDataList.
		/// </summary>
		public event DataReceivedHandler DataReceived;

		#endregion Event
	}
}
