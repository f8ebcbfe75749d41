using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Device;
using message;
using message.raeinstrument;
using Modbus.Device;
using StandIn;
using Xunit;

namespace Device.Tests
{
    /// <summary>
    /// A host's side of the controller: the stand-in on a free port, a master connected to it, and
    /// TPPLMW set up and subscribed as a host does.
    /// </summary>
    public sealed class ControllerSession : IDisposable
    {
        /// <summary>
        /// The description file is looked up in AppContext.BaseDirectory, so controller.json has to
        /// be copied to the test output folder.
        /// </summary>
        public readonly Controller Controller = Controller.Start(0, Path.Combine(AppContext.BaseDirectory, "controller.json"));
        public readonly TcpClient Client;
        public readonly ModbusMaster Master;
        /// <summary>
        /// The CancellationTokenSource is never cancelled here, so queries made during a poll are
        /// not cut short. QueriesFailWhenTheTokenIsCancelled shows that a cancelled source makes
        /// them return false.
        /// </summary>
        public readonly TPPLMW Device = new TPPLMW { SlaveAddress = 1, CancelToken = new CancellationTokenSource(), DataInterval = 10 };
        /// <summary>
        /// Set only by the DataReceived handler. Null means no DataReceived since the last reset.
        /// </summary>
        public List<InstrumentRealtimeInfo> Received;

        public ControllerSession()
        {
            Client = new TcpClient("127.0.0.1", Controller.Port);
            Master = new ModbusMaster(Client);
            // Status text is discarded.
            Device.UpdateStatus += (type, text) => { };
            // Received gets a new list, so a later change to the list the device passed in doesn't
            // show in the one a test holds.
            Device.DataReceived += (device, data) => Received = new List<InstrumentRealtimeInfo>((List<InstrumentRealtimeInfo>)data);
        }

        /// <summary>
        /// Clears Received first, so a poll that raises no DataReceived returns null rather than
        /// the previous poll's list.
        /// </summary>
        public List<InstrumentRealtimeInfo> Poll()
        {
            Received = null;
            Device.Poll(Master, true);
            return Received;
        }

        /// <summary>Polls until the described wireless channels are all reported.</summary>
        public List<InstrumentRealtimeInfo> PollAll()
        {
            // Up to ten polls, which allows for a poll that does not yet report every described
            // wireless channel.
            for (int i = 0; i < 10; i++)
            {
                List<InstrumentRealtimeInfo> records = Poll();
                // Succeeds only when each of the three serials appears in the same poll's records.
                if (new[] { "LD-0009", "LP-0010", "LD-0011" }.All(serial => records.Any(r => r.common_info.serial_number == serial)))
                {
                    return records;
                }
            }
            // Reached after ten polls in which at least one of the three serials was missing each
            // time.
            throw new Xunit.Sdk.XunitException("not every described channel was reported");
        }

        /// <summary>
        /// Single throws when the serial is missing or appears more than once, so this also checks
        /// that the serial is unique. Null entries are skipped before their common_info is read.
        /// </summary>
        public static InstrumentRealtimeInfo Record(List<InstrumentRealtimeInfo> records, string serial)
        {
            return records.Single(r => r != null && r.common_info.serial_number == serial);
        }

        public void Dispose()
        {
            Client.Dispose();
        }
    }

    public class ControllerTests
    {
        /// <summary>
        /// Formats each sensor as name, id, unit, alarm status, reading (at most two decimals) and
        /// limits as name=value, then joins the sensors with "; ". A sensor with no limits ends in
        /// a space, as in "TEMP 282 3 0 21.5 ".
        /// </summary>
        private static string Sensors(InstrumentRealtimeInfo record)
        {
            return string.Join("; ", record.record_info.sensor_record_info.Select(s => string.Format("{0} {1} {2} {3} {4:0.##} {5}",
                s.common_info.sensor_name, s.common_info.sensor_id, s.common_info.unit_id, s.sensor_alarm_status, s.reading,
                string.Join(",", s.limit_info.limit_value.Select(l => l.name + "=" + l.limit_value)))));
        }

        [Fact]
        public void PollReportsTheSystemRecordAndEachDescribedWirelessInstrument()
        {
            using ControllerSession session = new ControllerSession();

            List<InstrumentRealtimeInfo> records = session.PollAll();

            // Four records: the system record GC-2026-0001 and the three wireless instruments.
            Assert.Equal(4, records.Count);
            InstrumentRealtimeInfo system = ControllerSession.Record(records, "GC-2026-0001");
            Assert.Equal(100, system.record_info.battery_percent);
            // Two mA sensors, then TEMP and R.H. For example, "mA 284 39 68 23.5 ..." is name mA,
            // id 284, unit 39, status 68 and reading 23.5.
            Assert.Equal(
                "mA 284 6 0 6.5 low=8,high=12,highhigh=16,over=20,zeroscale=4; mA 284 39 68 23.5 low=20,high=40,over=100,zeroscale=0; "
                + "TEMP 282 3 0 21.5 ; R.H 283 1 0 48 ",
                Sensors(system));

            InstrumentRealtimeInfo pumped = ControllerSession.Record(records, "LP-0010");
            Assert.Equal((uint)PrisarenInstrumentType.IT_RIGRAT_PUMP, pumped.common_info.product_id);
            Assert.Equal("O2 263 1 0 20.9 low=19.5,high=23.5,lowlow=18; LEL 265 39 0 0 low=10,high=20", Sensors(pumped));
            // The pumped instrument's radio data names LD-0009, and its zigbee parent id is 4105.
            // It has no GPS data, unlike LD-0009.
            Assert.Equal("LD-0009", pumped.record_info.radio_data.serial_number);
            Assert.Equal(4105, pumped.record_info.zigbee_data.parent_id);
            Assert.Null(pumped.record_info.gps_data);

            InstrumentRealtimeInfo diffusion = ControllerSession.Record(records, "LD-0009");
            Assert.Equal((uint)PrisarenInstrumentType.IT_RIGRAT_DIFF, diffusion.common_info.product_id);
            // Compared to three decimal places.
            Assert.Equal(25.05, diffusion.record_info.gps_data.lat, 3);
            Assert.Equal(121.55, diffusion.record_info.gps_data.lng, 3);
            Assert.Equal(7u, diffusion.common_info.firmware_version.u8_Minor);

            // Status bits 0x06 (high-high and high): the most severe decides.
            InstrumentRealtimeInfo alarm = ControllerSession.Record(records, "LD-0011");
            Assert.Equal((uint)SensorAlarmStatus.SENSOR_STATUS_HIHI, alarm.record_info.sensor_record_info[0].sensor_alarm_status);
            // The same record carries app_alarm 3 and the battery-low instrument alarm, and
            // channel 11 in DeviceList has its Alarm3 flag set.
            Assert.Equal(3u, alarm.record_info.app_alarm);
            Assert.Equal((uint)InstrumentRecordInfo.AlarmBitMask.Instrument_Alarm_BatteryLow, alarm.record_info.instrument_alarm_status);
            Assert.True(session.Device.DeviceList[11].ChannelStatus[StatusID.Alarm3]);

            // The online channel that the controller can't describe is left out, without an error.
            Assert.DoesNotContain(session.Poll(), r => r.common_info.serial_number == null || r.common_info.serial_number == "");
        }

        [Fact]
        public void AChannelThatGoesOfflineIsReportedInactiveAndPollFalseReportsAllInactive()
        {
            using ControllerSession session = new ControllerSession();
            session.PollAll();

            session.Controller.Channel(11).Status.Remove(StatusID.ChannelOnline);
            InstrumentRealtimeInfo offline = ControllerSession.Record(session.Poll(), "LD-0011");
            Assert.False(offline.basic_info.is_active);
            Assert.Equal(DeviceActive.INACTIVE, offline.basic_info.device_active);

            // Cleared so that the list from the previous poll can't satisfy the assertions below.
            session.Received = null;
            // With false, only the system record, LD-0009 and LP-0010 are reported, in that order,
            // and each is INACTIVE. LD-0011, now offline, is not among them.
            session.Device.Poll(session.Master, false);
            Assert.Equal(new[] { "GC-2026-0001", "LD-0009", "LP-0010" }, session.Received.Select(r => r.common_info.serial_number));
            Assert.All(session.Received, r => Assert.Equal(DeviceActive.INACTIVE, r.basic_info.device_active));
        }

        [Fact]
        public void UpdateDataRefreshesTheReadings()
        {
            using ControllerSession session = new ControllerSession();
            session.PollAll();
            // Channel 5 is an mA channel, since its serial is read from DeviceList[5] below.
            // Channel 9 is checked through LD-0009's record.
            session.Controller.Channel(5).Sensors[0].Reading = 31.5f;
            session.Controller.Channel(5).Sensors[0].Animation = (ushort)ChannelAnimation.A2_Alarm;
            session.Controller.Channel(9).Sensors[0].Reading = 19.25f;
            session.Controller.Channel(9).Sensors[0].Status = 0x04;
            session.Received = null;

            // Refreshes RealTimeDataList without raising DataReceived, which the final Assert.Null
            // checks.
            session.Device.UpdateData(session.Master);

            List<InstrumentRealtimeInfo> records = session.Device.RealTimeDataList;
            Assert.DoesNotContain(null, records);
            SensorRecordInfo mA = ControllerSession.Record(records, session.Device.DeviceList[5].SerialNumber).record_info.sensor_record_info[0];
            // A2_Alarm animation on the mA channel gives sensor status 0x43 along with the new
            // reading 31.5.
            Assert.Equal((31.5f, 0x43u), (mA.reading, mA.sensor_alarm_status));
            SensorRecordInfo wireless = ControllerSession.Record(records, "LD-0009").record_info.sensor_record_info[0];
            // Status bits 0x04 on the wireless channel give SENSOR_STATUS_HI.
            Assert.Equal((19.25f, (uint)SensorAlarmStatus.SENSOR_STATUS_HI), (wireless.reading, wireless.sensor_alarm_status));
            Assert.Null(session.Received);
        }

        [Fact]
        public void CommandsChangeWhatTheNextPollReads()
        {
            using ControllerSession session = new ControllerSession();
            // The first poll fills DeviceList, which the status lookup below indexes.
            session.Poll();
            // Reads one ChannelStatus flag of a channel from the device's last poll.
            Func<int, StatusID, bool> status = (channel, id) => session.Device.DeviceList[(byte)channel].ChannelStatus[id];

            Assert.True(session.Device.SetInhibit(5, session.Master));
            session.Poll();
            // After the poll, only channel 5 among the seven listed channels is inhibited.
            Assert.Equal(new[] { 5 }, new[] { 1, 5, 9, 10, 11, 12, 73 }.Where(channel => status(channel, StatusID.Inhibit)));

            Assert.True(session.Device.Clearinhibit(5, session.Master));
            Assert.True(session.Device.AcknowledgeAlarm(session.Master));
            session.Poll();
            Assert.False(status(5, StatusID.Inhibit));
            // After AcknowledgeAlarm, channels 11 and 5 read as acknowledged and channel 9 does
            // not.
            Assert.True(status(11, StatusID.Acknowledged) && status(5, StatusID.Acknowledged));
            Assert.False(status(9, StatusID.Acknowledged));

            Assert.True(session.Device.ResetAlarm(session.Master));
            session.Poll();
            // ResetAlarm clears channel 11's Alarm3 and Acknowledged flags and channel 5's Alarm1
            // flag.
            Assert.False(status(11, StatusID.Alarm3) || status(11, StatusID.Acknowledged) || status(5, StatusID.Alarm1));
        }

        [Fact]
        public void QueryPollReadsOneCode()
        {
            using ControllerSession session = new ControllerSession();

            // Asks for the DeviceSerialNumber code; the serial read back is LP-0010.
            var response = TPPLMW.QueryPoll(session.Master, 1, 3, 10, QueryCode.DeviceSerialNumber);

            Assert.Equal(0, response.Data[0]);
            // The serial is decoded as UTF-16 big-endian from byte 5 of the message frame to its
            // end, and trailing NUL characters are trimmed.
            Assert.Equal("LP-0010", Encoding.BigEndianUnicode.GetString(response.MessageFrame, 5, response.MessageFrame.Length - 5).TrimEnd('\0'));
        }

        [Fact]
        public void QueriesFailWhenTheTokenIsCancelled()
        {
            using ControllerSession session = new ControllerSession();
            CancellationTokenSource cancelled = new CancellationTokenSource();
            cancelled.Cancel();

            // Each query is given an already-cancelled source and must return false: a wireless
            // device, an mA device, and two sensors.
            Assert.False(new MeshDevice(10) { DeviceType = MeshDeviceType.Wireless }.QueryDeviceInformation(session.Master, 1, cancelled));
            Assert.False(new MeshDevice(1) { DeviceType = MeshDeviceType.mA }.QueryDeviceInformation(session.Master, 1, cancelled));
            // The sensor arguments work out to (1 << 8) + 10 = 266 and (1 << 8) + 1 = 257.
            Assert.False(new Sensor().QuerySensorInformation(session.Master, 1, (1 << 8) + 10, cancelled));
            Assert.False(new Sensor().QuerySensorInformation(session.Master, 1, (1 << 8) + 1, cancelled));
        }

        [Fact]
        public void AnMAChannelBackToNormalKeepsTheHighByteOfItsStatus()
        {
            using ControllerSession session = new ControllerSession();
            session.Poll();
            // Sets high byte 0x03 together with the monitor-alarm bits on channel 1.
            session.Device.DeviceList[1].Status = 0x0300 | (ushort)DeviceAlarmStatus.DEVICE_STATUS_MONITOR_ALARM;

            session.Poll();

            // After the poll, channel 1 has lost the alarm bits but kept 0x0300. Channel 5 reads
            // as monitor alarm.
            Assert.Equal(0x0300, session.Device.DeviceList[1].Status);
            Assert.Equal((ushort)DeviceAlarmStatus.DEVICE_STATUS_MONITOR_ALARM, session.Device.DeviceList[5].Status);
        }
    }
}
