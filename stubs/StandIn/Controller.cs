// Stand-in for the gas-detection controller, a device that isn't here: a Modbus TCP slave on
// 127.0.0.1 that plays the controller from a JSON file describing it (stubs/controller.json), and
// serves the register map the library reads: discrete inputs from 1024 (system summary bits, then
// 16 status bits a channel), input registers (system status, signals, animations, wireless status),
// and the query and command interfaces in holding registers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Device;

namespace StandIn
{
    public class ControllerFile
    {
        public string Serial { get; set; }
        public string Label { get; set; }
        public string ProductName { get; set; }
        public ushort[] SystemStatus { get; set; } = new ushort[7];
        public List<int> Summary { get; set; } = new List<int>();
        public List<ControllerChannel> Channels { get; set; } = new List<ControllerChannel>();
    }

    public class ControllerChannel
    {
        public byte Number { get; set; }
        public HashSet<StatusID> Status { get; set; } = new HashSet<StatusID>();
        public string Name { get; set; }
        public string Tag { get; set; }
        public string Serial { get; set; }
        public ushort ProtocolVersion { get; set; }
        public ushort DutyCycle { get; set; }
        public ushort Euid { get; set; }
        public ushort SensorCount { get; set; }
        public ushort SensorMask { get; set; }
        public ushort Property { get; set; }
        public uint DeviceId { get; set; }
        public string Firmware { get; set; } = "";
        public ushort DioMask { get; set; }
        public ushort StatusWord { get; set; }
        public ushort Power { get; set; }
        public ushort Parent { get; set; }
        /// <summary>Latitude and longitude in degrees; none means no fix.</summary>
        public float[] Gps { get; set; }
        public ushort Dio { get; set; }
        public ushort Signal { get; set; }
        public ushort ConfigCount { get; set; }
        public List<ControllerSensor> Sensors { get; set; } = new List<ControllerSensor>();
    }

    public class ControllerSensor
    {
        public string GasName { get; set; }
        public string Unit { get; set; }
        public float Alarm1 { get; set; }
        public float Alarm2 { get; set; }
        public float Alarm3 { get; set; }
        public float Stel { get; set; }
        public float Twa { get; set; }
        public float LowLow { get; set; }
        public float OverRange { get; set; }
        /// <summary>Sensor information words: id (bytes swapped), unit, measured gas, decimal point, detection mode.</summary>
        public ushort[] Info { get; set; } = new ushort[9];
        public float FullScale { get; set; }
        public float ZeroScale { get; set; }
        public float Peak { get; set; }
        public ushort CalibrationInterval { get; set; }
        public ushort CalibrationDue { get; set; }
        public float Reading { get; set; }
        public ushort Animation { get; set; }
        public byte Status { get; set; }
    }

    public class Controller
    {
        // Bit of each status in a channel's 16-bit block, by StatusID value.
        private static readonly int[] StatusBit = { 0, 0, 1, 2, 3, 4, 5, 6, 8, 9, 10, 12, 13 };
        private static readonly StatusID[] Alarms = { StatusID.TWA_Alarm, StatusID.STEL_Alarm, StatusID.Alarm1, StatusID.Alarm2, StatusID.Alarm3 };

        private readonly TcpListener _listener;
        private readonly ushort[] _holding = new ushort[2000];

        private Controller(int port, ControllerFile file)
        {
            File = file;
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Task.Run(Accept);
        }

        public ControllerFile File { get; private set; }

        public int Port
        {
            get { return ((IPEndPoint)_listener.LocalEndpoint).Port; }
        }

        /// <summary>Starts the controller on a port (0 takes a free one) from its JSON file.</summary>
        public static Controller Start(int port, string path)
        {
            JsonSerializerOptions options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            options.Converters.Add(new JsonStringEnumConverter());
            return new Controller(port, JsonSerializer.Deserialize<ControllerFile>(System.IO.File.ReadAllText(path), options));
        }

        public ControllerChannel Channel(int number)
        {
            return File.Channels.Find(c => c.Number == number);
        }

        private async Task Accept()
        {
            while (true)
            {
                TcpClient client = await _listener.AcceptTcpClientAsync();
                _ = Task.Run(() => Serve(client));
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                NetworkStream stream = client.GetStream();
                byte[] header = new byte[7];
                try
                {
                    while (true)
                    {
                        stream.ReadExactly(header);
                        byte[] pdu = new byte[(header[4] << 8) + header[5] - 1];
                        stream.ReadExactly(pdu);
                        byte[] reply;
                        lock (_holding)
                        {
                            reply = Answer(pdu);
                        }
                        stream.Write(header.Take(4).Concat(Bytes((ushort)(reply.Length + 1))).Append(header[6]).Concat(reply).ToArray());
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        private byte[] Answer(byte[] pdu)
        {
            byte function = pdu[0];
            int start = (pdu[1] << 8) + pdu[2];
            int count = (pdu[3] << 8) + pdu[4];
            if (function == 2)
            {
                bool[] inputs = DiscreteInputs();
                if (start < 1024 || start + count > 1024 + inputs.Length)
                {
                    return new byte[] { 0x82, 2 };
                }
                byte[] bits = new byte[(count + 7) / 8];
                for (int i = 0; i < count; i++)
                {
                    bits[i / 8] |= (byte)(inputs[start - 1024 + i] ? 1 << (i % 8) : 0);
                }
                return new[] { function, (byte)bits.Length }.Concat(bits).ToArray();
            }
            if (function == 4)
            {
                Dictionary<int, ushort> registers = InputRegisters();
                return Registers(function, Enumerable.Range(start, count).Select(a => registers.GetValueOrDefault(a)));
            }
            if ((function == 3 || function == 16) && start + count > _holding.Length)
            {
                return new byte[] { (byte)(function | 0x80), 2 };
            }
            if (function == 3)
            {
                return Registers(function, _holding.Skip(start).Take(count));
            }
            if (function == 16)
            {
                for (int i = 0; i < count; i++)
                {
                    _holding[start + i] = (ushort)((pdu[6 + 2 * i] << 8) + pdu[7 + 2 * i]);
                }
                if (count == 1 && start % 100 == 0 && _holding[start] == 1)
                {
                    Trigger(start);
                }
                return pdu.Take(5).ToArray();
            }
            return new byte[] { (byte)(function | 0x80), 1 };
        }

        /// <summary>
        /// A trigger word of 1 at slot*100 answers the query block written after it, from slot*100+4;
        /// one at 1000+slot*100 runs the command block.
        /// </summary>
        private void Trigger(int address)
        {
            ushort channel = _holding[address + 2];
            ushort code = _holding[address + 3];
            if (address >= 1000)
            {
                Console.WriteLine("Command {0} channel {1}", (CommandCode)code, channel);
                foreach (ControllerChannel ch in File.Channels)
                {
                    bool inAlarm = ch.Status.Overlaps(Alarms);
                    if (code == (ushort)CommandCode.AcknowledgeAlarm && inAlarm)
                    {
                        ch.Status.Add(StatusID.Acknowledged);
                    }
                    else if (code == (ushort)CommandCode.ResetAlarm)
                    {
                        ch.Status.ExceptWith(Alarms.Append(StatusID.Acknowledged));
                    }
                    else if (code == (ushort)CommandCode.SetInhibit && ch.Number == channel)
                    {
                        ch.Status.Add(StatusID.Inhibit);
                    }
                    else if (code == (ushort)CommandCode.Clearinhibit && ch.Number == channel)
                    {
                        ch.Status.Remove(StatusID.Inhibit);
                    }
                }
                _holding[address + 4] = (ushort)(Enum.IsDefined(typeof(CommandCode), (int)code) ? 0 : 1);
                return;
            }

            List<ushort> value = _holding[address + 1] == 105 ? Query((byte)channel, channel >> 8, (QueryCode)code) : null;
            Array.Clear(_holding, address + 4, 96);
            _holding[address + 4] = (ushort)(value == null ? 1 : 0);
            value?.Take(95).ToList().CopyTo(_holding, address + 5);
        }

        /// <summary>The value of one query, or null when it can't be answered.</summary>
        private List<ushort> Query(byte number, int sensor, QueryCode code)
        {
            ControllerChannel ch = Channel(number);
            if (number == 0)
            {
                return Text(code == QueryCode.SerialNumber ? File.Serial : code == QueryCode.SystemLabel ? File.Label : code == QueryCode.SystemProductName ? File.ProductName : null);
            }
            if (ch == null || sensor > ch.Sensors.Count)
            {
                return null;
            }
            if (sensor > 0)
            {
                ControllerSensor s = ch.Sensors[sensor - 1];
                return code switch
                {
                    QueryCode.GasName => Text(s.GasName),
                    QueryCode.GasUnit => Text(s.Unit),
                    QueryCode.Alarm1Level => Float(s.Alarm1),
                    QueryCode.Alarm2Level => Float(s.Alarm2),
                    QueryCode.Alarm3Level => Float(s.Alarm3),
                    QueryCode.STELLevel => Float(s.Stel),
                    QueryCode.TWALevel => Float(s.Twa),
                    QueryCode.LowlowLevel => Float(s.LowLow),
                    QueryCode.OverRangeLevel => Float(s.OverRange),
                    QueryCode.SensorInformation => s.Info.ToList(),
                    QueryCode.FullScale => Float(s.FullScale),
                    QueryCode.ZeroScale => Float(s.ZeroScale),
                    QueryCode.PeakReading => Float(s.Peak),
                    QueryCode.CalibrationInterval => new List<ushort> { s.CalibrationInterval },
                    QueryCode.CalibrationDue => new List<ushort> { s.CalibrationDue },
                    _ => null
                };
            }
            byte[] information = Bytes(ch.Property).Concat(Bytes((ushort)(ch.DeviceId >> 16))).Concat(Bytes((ushort)ch.DeviceId)).Concat(Encoding.ASCII.GetBytes(ch.Firmware + "\0")).ToArray();
            return code switch
            {
                QueryCode.InstrumentName => Text(ch.Name),
                QueryCode.ChannelTagName => Text(ch.Tag),
                QueryCode.DeviceSerialNumber => Text(ch.Serial),
                QueryCode.ProtocolVersion => new List<ushort> { ch.ProtocolVersion },
                QueryCode.DutyCycle => new List<ushort> { ch.DutyCycle },
                QueryCode.DeviceEUID => new List<ushort> { ch.Euid },
                QueryCode.SensorCount => new List<ushort> { ch.SensorCount },
                QueryCode.EnabledSensorMask => new List<ushort> { ch.SensorMask },
                QueryCode.DioActiveMask => new List<ushort> { ch.DioMask },
                QueryCode.InstrumentInformation => Enumerable.Range(0, information.Length / 2).Select(i => (ushort)((information[2 * i] << 8) + information[2 * i + 1])).ToList(),
                _ => null
            };
        }

        private bool[] DiscreteInputs()
        {
            bool[] inputs = new bool[1216];
            File.Summary.ForEach(bit => inputs[bit] = true);
            foreach (ControllerChannel ch in File.Channels)
            {
                foreach (StatusID id in ch.Status)
                {
                    inputs[48 + (ch.Number - 1) * 16 + StatusBit[(int)id]] = true;
                }
            }
            return inputs;
        }

        private Dictionary<int, ushort> InputRegisters()
        {
            Dictionary<int, ushort> registers = new Dictionary<int, ushort>();
            Put(registers, 900, File.SystemStatus);
            foreach (ControllerChannel ch in File.Channels)
            {
                bool mA = ch.Number <= 8;
                for (int k = 0; k < ch.Sensors.Count; k++)
                {
                    Put(registers, mA ? 5000 + 2 * (ch.Number - 1) : 5016 + 32 * (ch.Number - 9) + 2 * k, Float(ch.Sensors[k].Reading));
                    registers[mA ? 3000 + ch.Number - 1 : 3008 + 16 * (ch.Number - 9) + k] = ch.Sensors[k].Animation;
                }
                if (mA)
                {
                    continue;
                }

                List<ushort> block = new List<ushort> { ch.StatusWord, ch.Power };
                for (int k = 0; k < 16; k += 2)
                {
                    block.Add((ushort)((SensorStatus(ch, k) << 8) + SensorStatus(ch, k + 1)));
                }
                block.Add(ch.Parent);
                block.AddRange(Float(ch.Gps == null ? -1 : (float)(ch.Gps[0] * Math.PI / 180)));
                block.AddRange(Float(ch.Gps == null ? -1 : (float)(ch.Gps[1] * Math.PI / 180)));
                block.AddRange(new[] { ch.Dio, ch.Signal, ch.ConfigCount });
                Put(registers, 8100 + 20 * (ch.Number - 9), block);
            }
            return registers;
        }

        private static int SensorStatus(ControllerChannel ch, int k)
        {
            return k < ch.Sensors.Count ? ch.Sensors[k].Status : 0;
        }

        private static void Put(Dictionary<int, ushort> registers, int address, IEnumerable<ushort> values)
        {
            foreach (ushort value in values)
            {
                registers[address++] = value;
            }
        }

        private static byte[] Registers(byte function, IEnumerable<ushort> values)
        {
            byte[] data = values.SelectMany(Bytes).ToArray();
            return new[] { function, (byte)data.Length }.Concat(data).ToArray();
        }

        private static byte[] Bytes(ushort value)
        {
            return new[] { (byte)(value >> 8), (byte)value };
        }

        /// <summary>Text as UTF-16 big-endian, one character a register.</summary>
        private static List<ushort> Text(string text)
        {
            return text == null ? null : text.Select(c => (ushort)c).ToList();
        }

        /// <summary>A float in two registers, low word first.</summary>
        private static List<ushort> Float(float value)
        {
            uint bits = BitConverter.SingleToUInt32Bits(value);
            return new List<ushort> { (ushort)bits, (ushort)(bits >> 16) };
        }
    }
}
