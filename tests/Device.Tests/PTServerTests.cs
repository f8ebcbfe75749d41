/*
 * Starts a PTServer over an XML file of ReturnMessage elements and checks PTDevice calls against
 * it through server.Url. One test follows the newest rid through messages and status code to a
 * user status, one appends a message while GetMsgs waits, and one checks that empty inputs return
 * false.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using StandIn;
using Xunit;

namespace Device.Tests
{
    public class PTServerTests
    {
        /// <summary>
        /// Resolved beside the test assembly, so the sample must be copied to the output folder.
        /// </summary>
        private static readonly string Sample = Path.Combine(AppContext.BaseDirectory, "pt-messages.xml");

        [Fact]
        public void TheNewestMessageBecomesTheUserStatus()
        {
            using PTServer server = new PTServer(0, Sample);

            Assert.True(PTDevice.GetLastRID(server.Url, out string rid));
            Assert.Equal("1003", rid);
            // Asking from 1002, one below the newest rid 1003, the test expects two ReturnMessage
            // elements.
            Assert.True(PTDevice.GetMsgs(server.Url, "1002", out string msgs));
            Assert.True(PTDevice.GetSC(msgs, out string ptId, out DateTime time, out string sc));
            var status = PTDevice.GetUserStatus(ptId, time, sc).user_status;

            Assert.Equal(2, XDocument.Parse(msgs).Root.Elements("ReturnMessage").Count());
            Assert.Equal("PT-0002", status.phone_id);
            Assert.Equal("jsmith", status.user_account);
            Assert.Equal(new DateTime(2026, 12, 14, 8, 10, 0), time);
            Assert.Equal("MN1001", status.instrument_info_array[0].common_info.serial_number);
            Assert.Equal(2, status.instrument_info_array[0].record_info.sensor_record_info.Count);
        }

        [Fact]
        public void GetMsgsBeyondTheNewestAsksAgainUntilAMessageArrives()
        {
            // The temporary copy keeps the shared sample unchanged for the other tests.
            string file = Path.GetTempFileName();
            File.Copy(Sample, file, true);
            using PTServer server = new PTServer(0, file);
            // Not awaited, so the rid 1004 message is appended about a second after GetMsgs starts
            // asking for it.
            Task.Delay(1000).ContinueWith(t =>
            {
                XDocument doc = XDocument.Load(file);
                doc.Root.Add(new XElement("ReturnMessage", new XAttribute("rid", 1004), new XElement("AdC", "PT-0003"), new XElement("Status", new XAttribute("time", "2026-12-14 08:15:00"))));
                doc.Save(file);
            });
            DateTime start = DateTime.Now;

            Assert.True(PTDevice.GetMsgs(server.Url, "1004", out string msgs));

            // Expects at least five seconds although the message is appended after about one.
            Assert.True(DateTime.Now - start >= TimeSpan.FromSeconds(5));
            Assert.Equal("PT-0003", (string)Assert.Single(XDocument.Parse(msgs).Root.Elements("ReturnMessage")).Element("AdC"));
            File.Delete(file);
        }

        [Fact]
        public void AnEmptyUrlOrRidIsRefusedWithoutARequest()
        {
            Assert.False(PTDevice.GetLastRID(string.Empty, out string rid));
            // Port 1 on loopback is not the sample server, so only the empty rid is under test
            // here.
            Assert.False(PTDevice.GetMsgs("http://127.0.0.1:1/", string.Empty, out string msgs));
        }
    }
}
