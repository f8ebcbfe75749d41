// Stand-in for the Modbus master library the project imports (Modbus.Device, Modbus.Message,
// Modbus.Data), which no registry here serves: a small working Modbus TCP master with only the
// members the project calls.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using Modbus.Data;
using Modbus.Message;

namespace Modbus.Data
{
    public class RegisterCollection : Collection<ushort>
    {
        public RegisterCollection(IList<ushort> registers) : base(new List<ushort>(registers))
        {
        }
    }
}

namespace Modbus.Message
{
    /// <summary>
    /// A request gives its protocol data unit; a response reads its frame (slave address, then the
    /// protocol data unit).
    /// </summary>
    public abstract class ModbusMessage
    {
        public byte SlaveAddress { get; protected set; }

        internal virtual byte[] ProtocolDataUnit
        {
            get { return null; }
        }

        internal virtual void Initialize(byte[] frame)
        {
            SlaveAddress = frame[0];
        }

        internal static byte[] Words(params ushort[] words)
        {
            return words.SelectMany(w => new byte[] { (byte)(w >> 8), (byte)w }).ToArray();
        }
    }

    public class ReadHoldingInputRegistersRequest : ModbusMessage
    {
        public ReadHoldingInputRegistersRequest(byte functionCode, byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            FunctionCode = functionCode;
            SlaveAddress = slaveAddress;
            StartAddress = startAddress;
            NumberOfPoints = numberOfPoints;
        }

        public byte FunctionCode { get; private set; }

        public ushort StartAddress { get; private set; }

        public ushort NumberOfPoints { get; private set; }

        internal override byte[] ProtocolDataUnit
        {
            get { return new[] { FunctionCode }.Concat(Words(StartAddress, NumberOfPoints)).ToArray(); }
        }
    }

    public class ReadHoldingInputRegistersResponse : ModbusMessage
    {
        public RegisterCollection Data { get; private set; }

        public byte[] MessageFrame { get; private set; }

        internal override void Initialize(byte[] frame)
        {
            base.Initialize(frame);
            MessageFrame = frame;
            ushort[] registers = new ushort[frame[2] / 2];
            for (int i = 0; i < registers.Length; i++)
            {
                registers[i] = (ushort)((frame[3 + 2 * i] << 8) + frame[4 + 2 * i]);
            }
            Data = new RegisterCollection(registers);
        }
    }

    public class WriteMultipleRegistersRequest : ModbusMessage
    {
        public WriteMultipleRegistersRequest(byte slaveAddress, ushort startAddress, RegisterCollection data)
        {
            SlaveAddress = slaveAddress;
            StartAddress = startAddress;
            Data = data;
        }

        public ushort StartAddress { get; private set; }

        public RegisterCollection Data { get; private set; }

        internal override byte[] ProtocolDataUnit
        {
            get
            {
                byte[] values = Words(Data.ToArray());
                return new byte[] { 16 }.Concat(Words(StartAddress, (ushort)Data.Count)).Concat(new[] { (byte)values.Length }).Concat(values).ToArray();
            }
        }
    }

    public class WriteMultipleRegistersResponse : ModbusMessage
    {
    }

    /// <summary>
    /// This class has no ProtocolDataUnit override, so the base returns null and
    /// ExecuteCustomMessage with this request fails on pdu.Length in this stub; NModbus sends it as
    /// function 23.
    /// </summary>
    public class ReadWriteMultipleRegistersRequest : ModbusMessage
    {
        public ReadWriteMultipleRegistersRequest(byte slaveAddress, ushort startReadAddress, ushort numberOfPointsToRead, ushort startWriteAddress, RegisterCollection writeData)
        {
            SlaveAddress = slaveAddress;
            ReadRequest = new ReadHoldingInputRegistersRequest(3, slaveAddress, startReadAddress, numberOfPointsToRead);
            WriteRequest = new WriteMultipleRegistersRequest(slaveAddress, startWriteAddress, writeData);
        }

        public ReadHoldingInputRegistersRequest ReadRequest { get; private set; }

        public WriteMultipleRegistersRequest WriteRequest { get; private set; }
    }
}

namespace Modbus.Device
{
    /// <summary>
    /// Modbus TCP master over a connected TcpClient. Each request is sent and its reply read under
    /// one lock, so callers on several threads never interleave their transactions.
    /// </summary>
    public class ModbusMaster
    {
        private readonly TcpClient _tcpClient;
        private readonly object _lock = new object();
        private ushort _transactionId;

        public ModbusMaster(TcpClient tcpClient)
        {
            _tcpClient = tcpClient;
        }

        public bool[] ReadInputs(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            byte[] frame = Transact(slaveAddress, new ReadHoldingInputRegistersRequest(2, slaveAddress, startAddress, numberOfPoints).ProtocolDataUnit);
            return Enumerable.Range(0, numberOfPoints).Select(i => (frame[3 + i / 8] & (1 << (i % 8))) != 0).ToArray();
        }

        public ushort[] ReadInputRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            return ExecuteCustomMessage<ReadHoldingInputRegistersResponse>(new ReadHoldingInputRegistersRequest(4, slaveAddress, startAddress, numberOfPoints)).Data.ToArray();
        }

        public TResponse ExecuteCustomMessage<TResponse>(ModbusMessage request) where TResponse : ModbusMessage, new()
        {
            TResponse response = new TResponse();
            response.Initialize(Transact(request.SlaveAddress, request.ProtocolDataUnit));
            return response;
        }

        /// <summary>
        /// Sends one protocol data unit and returns the reply's frame: slave address, function code
        /// and data. A Modbus exception reply throws.
        /// </summary>
        private byte[] Transact(byte slaveAddress, byte[] pdu)
        {
            lock (_lock)
            {
                NetworkStream stream = _tcpClient.GetStream();
                _transactionId++;
                byte[] header = ModbusMessage.Words(_transactionId, 0, (ushort)(pdu.Length + 1));
                byte[] request = header.Concat(new[] { slaveAddress }).Concat(pdu).ToArray();
                stream.Write(request, 0, request.Length);

                byte[] replyHeader = new byte[6];
                // This stub does not compare the reply's transaction id with the request's;
                // NModbus throws on a mismatch.
                stream.ReadExactly(replyHeader);
                byte[] frame = new byte[(replyHeader[4] << 8) + replyHeader[5]];
                stream.ReadExactly(frame);
                if ((frame[1] & 0x80) != 0)
                {
                    // This stub throws IOException for an exception reply, where NModbus throws
                    // SlaveException carrying the exception code.
                    throw new IOException(string.Format("Modbus exception {0} for function {1}", frame[2], frame[1] & 0x7F));
                }
                return frame;
            }
        }
    }
}
