/*
 * Tests the static parsers of PTDevice. GetSC takes a PT message document and picks the newest
 * ReturnMessage that has a FreetextMessage state. It gives back that message's AdC, its Status
 * time and the free text. GetUserStatus turns such free text into a user status message; the
 * expected format is a "Status" line, then the user, the product-serial, sensor states, position
 * and battery, separated by semicolons. Text it can't read gives null.
 */
using System;
using System.Linq;
using Device;
using message.raeinstrument;
using protobuf.channel.model;
using Xunit;

namespace Device.Tests
{
    public class PTDeviceTests
    {
        public const string UserText = "Status\njsmith@site.example;LAM-PT1001;O2-LOW-19.5,H2S-HIGH-12,CO-OK-3,ManDown-Warning;121.5,25.1;Battery-Low";

        [Fact]
        public void GetSCTakesTheNewestMessageThatHasFreeText()
        {
            // rid 3 is the newest message but has no FreetextMessage state, and rid 1 is older, so
            // rid 2 must be chosen.
            string msgs = "<Messages>"
                + "<ReturnMessage rid=\"1\"><AdC>PT-A</AdC><Status time=\"2026-12-01 08:00:00\"/><MessageData><StateData><State name=\"FreetextMessage\">older</State></StateData></MessageData></ReturnMessage>"
                + "<ReturnMessage rid=\"2\"><AdC>PT-B</AdC><Status time=\"2026-12-01 09:00:00\"/><MessageData><StateData><State name=\"Other\">x</State><State name=\"FreetextMessage\">newest</State></StateData></MessageData></ReturnMessage>"
                + "<ReturnMessage rid=\"3\"><AdC>PT-C</AdC><Status time=\"2026-12-01 10:00:00\"/><MessageData><StateData><State name=\"Other\">y</State></StateData></MessageData></ReturnMessage>"
                + "</Messages>";

            Assert.True(PTDevice.GetSC(msgs, out string ptId, out DateTime time, out string sc));

            Assert.Equal("PT-B", ptId);
            // The time comes from the Status element's time attribute of the chosen message.
            Assert.Equal(new DateTime(2026, 12, 1, 9, 0, 0), time);
            Assert.Equal("newest", sc);
        }

        [Fact]
        public void GetUserStatusReadsTheUserInstrumentSensorsGpsAndBattery()
        {
            DateTime time = new DateTime(2026, 12, 1, 9, 0, 0);

            var status = PTDevice.GetUserStatus("PT-B", time, UserText).user_status;

            Assert.Equal("jsmith", status.user_account);
            Assert.Equal("PT-B", status.phone_id);
            // Seconds from 1970-01-01 to the given time, taken as it stands with no time-zone
            // conversion.
            Assert.Equal((long)(time - new DateTime(1970, 1, 1)).TotalSeconds, status.gmt_update_time);
            // The first number of the position is the longitude (121.5) and the second the
            // latitude (25.1).
            Assert.Equal(121.5f, status.user_position.gps_data.lng);
            Assert.Equal(25.1f, status.user_position.gps_data.lat);

            InstrumentRealtimeInfo instrument = Assert.Single(status.instrument_info_array);
            Assert.Equal("LAM", instrument.common_info.product_name);
            Assert.Equal("PT1001", instrument.common_info.serial_number);
            Assert.Equal((int)WorkerDownPhase.PRE, instrument.basic_info.worn_status);
            // ManDown-Warning sets both the user alarm status and the worker status to MDWARNING,
            // and sets the instrument's worn status to the PRE phase.
            Assert.Equal(((uint)UserAlarmStatus.MDWARNING, (uint)WorkerStatus.MDWARNING), (status.user_alarm_status, status.worker_status));
            Assert.Equal("Low", instrument.record_info.user_label2);
            // Battery-Low gives user_label2 "Low" and the FAULT instrument alarm.
            Assert.Equal((uint)InstrumentAlarmStatus.FAULT, instrument.record_info.instrument_alarm_status);
            // O2-LOW-19.5 becomes "O2 7 % 68 19.5", H2S-HIGH-12 becomes status 67 and CO-OK-3
            // becomes status 0, in the order the text gives them.
            Assert.Equal(
                new[] { "O2 7 % 68 19.5", "H2S 2 ppm 67 12", "CO 1 ppm 0 3" },
                instrument.record_info.sensor_record_info.Select(s => string.Format("{0} {1} {2} {3} {4}", s.common_info.sensor_name, s.common_info.sensor_id, s.common_info.unit_name, s.sensor_alarm_status, s.reading)));
        }

        [Theory]
        [InlineData("ManDown-Alarm", WorkerDownPhase.HEL, UserAlarmStatus.MDALARM)]
        [InlineData("Panic", WorkerDownPhase.PANIC, UserAlarmStatus.PANIC)]
        public void GetUserStatusReadsManDownAndPanic(string state, WorkerDownPhase phase, UserAlarmStatus alarm)
        {
            var status = PTDevice.GetUserStatus("PT-B", DateTime.Now, "Status\njsmith@site.example;LAM-PT1001;" + state).user_status;

            Assert.Equal((uint)alarm, status.user_alarm_status);
            Assert.Equal((int)phase, status.instrument_info_array[0].basic_info.worn_status);
            // The text ends after the state part, so there is no position and user_position stays
            // null.
            Assert.Null(status.user_position);
        }

        [Theory]
        [InlineData("jsmith@site.example;LAM-PT1001")]
        [InlineData("Status\njsmith@site.example")]
        public void GetUserStatusAnswersNullForTextItCannotRead(string text)
        {
            // The first case lacks the "Status" line, and the second has no product-serial part;
            // both give null rather than a throw.
            Assert.Null(PTDevice.GetUserStatus("PT-B", DateTime.Now, text));
        }
    }
}
