using System;
using System.Linq;
using System.ServiceModel;
using message.common;
using message.communication;
using message.operation.usermng;
using message.raeinstrument;
using message.realtime;
using StandIn;
using Xunit;

namespace Device.Tests
{
    public class ManagementTests
    {
        /// <summary>
        /// Builds one realtime record per serial, each with a single CO sensor reading 4.5.
        /// </summary>
        private static BatchUpdateInstrumentRealtimeInfo Batch(params string[] serials)
        {
            BatchUpdateInstrumentRealtimeInfo batch = new BatchUpdateInstrumentRealtimeInfo();
            foreach (string serial in serials)
            {
                InstrumentRealtimeInfo info = new InstrumentRealtimeInfo { common_info = new InstrumentCommonInfo { serial_number = serial }, record_info = new InstrumentRecordInfo() };
                info.record_info.sensor_record_info.Add(new SensorRecordInfo { common_info = new SensorCommonInfo { sensor_name = "CO" }, reading = 4.5f });
                batch.realtime_info.Add(info);
            }
            return batch;
        }

        [Fact]
        public void EachMessageReachesTheServerInASessionAndReturnsItsReply()
        {
            using ManagementServer server = new ManagementServer(0);
            ManagementSvc service = new ManagementSvc();

            service.Start(server.Url);
            Assert.Single(server.Sessions);
            CommonResponse batchReply = service.BatchUpdateInstrumentRealtimeInfo(Batch("LD-0009", "LP-0010"));
            // The message is built by PTDevice.GetUserStatus from PTDeviceTests.UserText, so the
            // account jsmith and the serial PT1001 checked below come from that text.
            UpdateRealtimeUserStatusResponse userReply = service.UpdateRealtimeUserStatus(PTDevice.GetUserStatus("PT-B", DateTime.Now, PTDeviceTests.UserText));
            CommonResponse postReply = service.AddMessagePost(new AddmessagePost());
            service.Stop();

            // Stop removed the session that Start added.
            Assert.Empty(server.Sessions);
            Assert.NotNull(batchReply);
            Assert.NotNull(userReply);
            Assert.NotNull(postReply);
            // Exactly three messages, in the order they were sent: batch, user status, message
            // post.
            Assert.Equal(3, server.Received.Count);
            BatchUpdateInstrumentRealtimeInfo batch = Assert.IsType<BatchUpdateInstrumentRealtimeInfo>(server.Received[0]);
            Assert.Equal(new[] { "LD-0009", "LP-0010" }, batch.realtime_info.Select(r => r.common_info.serial_number));
            Assert.Equal(4.5f, batch.realtime_info[1].record_info.sensor_record_info[0].reading);
            UpdateRealtimeUserStatus user = Assert.IsType<UpdateRealtimeUserStatus>(server.Received[1]);
            Assert.Equal("jsmith", user.user_status.user_account);
            Assert.Equal("PT1001", user.user_status.instrument_info_array[0].common_info.serial_number);
            Assert.IsType<AddmessagePost>(server.Received[2]);
        }

        [Fact]
        public void ASendAfterTheServerRestartsStartsANewSession()
        {
            // Not in a using block, because the server is disposed partway through the test.
            ManagementServer server = new ManagementServer(0);
            ManagementSvc service = new ManagementSvc();
            service.Start(server.Url);
            service.BatchUpdateInstrumentRealtimeInfo(Batch("LD-0009"));
            // Closes the listener. The new server starts with no sessions, so its Send answers the
            // session the service still holds with error code -2.
            server.Dispose();

            using ManagementServer restarted = new ManagementServer(server.Port);
            // The test expects this send to reach the restarted server anyway, in exactly one new
            // session.
            service.BatchUpdateInstrumentRealtimeInfo(Batch("LP-0010"));

            BatchUpdateInstrumentRealtimeInfo batch = Assert.IsType<BatchUpdateInstrumentRealtimeInfo>(Assert.Single(restarted.Received));
            Assert.Equal("LP-0010", batch.realtime_info[0].common_info.serial_number);
            Assert.Single(restarted.Sessions);
        }

        [Fact]
        public void StartFailsWhenNothingListens()
        {
            int port;
            using (ManagementServer server = new ManagementServer(0))
            {
                // Once the using block ends, the listener on this port is closed.
                port = server.Port;
            }

            // ThrowsAny also accepts types derived from CommunicationException.
            Assert.ThrowsAny<CommunicationException>(() => new ManagementSvc().Start(string.Format("http://127.0.0.1:{0}/", port)));
        }
    }
}
