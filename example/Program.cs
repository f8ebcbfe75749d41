// The example host: polls the controller and sends its records to the management server, and
// relays the newest PT user status once. Its own lines go to standard output; the library's log
// goes to standard error.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Device;
using message.operation.usermng;
using message.raeinstrument;
using message.realtime;
using Modbus.Device;

namespace Example
{
    /// <summary>
    /// Exit codes: 0 after a normal stop, 1 after a runtime error, 2 after a usage error.
    /// </summary>
    public static class Program
    {
        private const string Usage = "Usage: Example HOST:PORT SLAVE MANAGEMENT_URL INTERVAL_SECONDS [PT_URL]";

        public static int Main(string[] args)
        {
            // Splitting on ':' accepts exactly one colon: "host:502" gives two parts and passes,
            // while a value with a second colon gives three parts and is rejected.
            string[] hostPort = args.Length > 0 ? args[0].Split(':') : new string[0];
            // Every argument is checked before anything starts. A wrong argument count, a bad
            // port, a slave outside 0–255, a URL that is not absolute, or an interval of zero or
            // less prints the usage line.
            if (args.Length < 4 || args.Length > 5 || hostPort.Length != 2 || !int.TryParse(hostPort[1], out int port)
                || !byte.TryParse(args[1], out byte slave) || !Uri.IsWellFormedUriString(args[2], UriKind.Absolute)
                || !int.TryParse(args[3], out int interval) || interval <= 0)
            {
                Console.WriteLine(Usage);
                return 2;
            }

            ManagementSvc management = new ManagementSvc();
            // Declared outside the try so the finally can see it. It stays null if starting the
            // service or connecting throws; that error lands in the catch.
            TcpClient client = null;
            try
            {
                management.Start(args[2]);
                client = new TcpClient(hostPort[0], port);
                // The token handed to the device is the one the loop checks and both stop paths
                // cancel.
                TPPLMW device = new TPPLMW { SlaveAddress = slave, CancelToken = new CancellationTokenSource(), DataInterval = interval };
                ModbusMaster master = new ModbusMaster(client);
                device.UpdateStatus += (type, text) => Console.WriteLine("{0}: {1}", type, text);
                // The cast assumes the event's payload is a List<InstrumentRealtimeInfo>; any
                // other object throws InvalidCastException inside the handler.
                device.DataReceived += (sender, data) => Send(management, (List<InstrumentRealtimeInfo>)data);

                if (args.Length == 5)
                {
                    RelayUserStatus(management, args[4]);
                }

                Console.WriteLine("Polling every {0} s; press Enter or Ctrl+C to stop.", interval);
                // Setting e.Cancel keeps the process alive after Ctrl+C, so the loop ends normally
                // and the closing Poll and Stop still run.
                Console.CancelKeyPress += (sender, e) => { e.Cancel = true; device.CancelToken.Cancel(); };
                Task.Run(() => { Console.ReadLine(); device.CancelToken.Cancel(); });
                while (!device.CancelToken.IsCancellationRequested)
                {
                    device.Poll(master, true);
                    // Waiting on the token's handle ends the pause as soon as cancellation is
                    // requested, so stopping never waits out the interval.
                    device.CancelToken.Token.WaitHandle.WaitOne(TimeSpan.FromSeconds(interval));
                }

                // One more Poll, with false, runs after the loop and before the management service
                // stops.
                device.Poll(master, false);
                management.Stop();
                return 0;
            }
            catch (Exception e)
            {
                Console.WriteLine("Error: {0}", e.Message);
                return 1;
            }
            finally
            {
                client?.Dispose();
            }
        }

        private static void Send(ManagementSvc management, List<InstrumentRealtimeInfo> records)
        {
            BatchUpdateInstrumentRealtimeInfo batch = new BatchUpdateInstrumentRealtimeInfo();
            batch.realtime_info.AddRange(records);
            management.BatchUpdateInstrumentRealtimeInfo(batch);
            Console.WriteLine("Sent {0} records: {1}", records.Count, string.Join(", ", records.Select(r => r.common_info.serial_number + " " + r.basic_info.device_active)));
        }

        private static void RelayUserStatus(ManagementSvc management, string url)
        {
            // The calls short-circuit: each passes its output (rid, then msgs) to the next and
            // runs only if the one before returned true.
            if (!PTDevice.GetLastRID(url, out string rid) || !PTDevice.GetMsgs(url, rid, out string msgs)
                || !PTDevice.GetSC(msgs, out string ptId, out DateTime time, out string sc))
            {
                Console.WriteLine("No PT messages");
                return;
            }

            UpdateRealtimeUserStatus status = PTDevice.GetUserStatus(ptId, time, sc);
            if (status == null)
            {
                Console.WriteLine("The newest PT message held no user status");
                return;
            }
            management.UpdateRealtimeUserStatus(status);
            Console.WriteLine("Sent user status of {0}, alarm status {1}", status.user_status.user_account, status.user_status.user_alarm_status);
        }
    }
}
