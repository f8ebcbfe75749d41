/*
 * Plain property bags for register polling. QueryItem and CommandItem carry identical fields: the
 * master, slave address, channel, point count, expected data type and the holding/input register
 * response. ChannelRegister groups five ushort values for one channel. None of them holds logic,
 * so the code that fills them decides every value.
 */
using System;
using Modbus.Device;
using Modbus.Message;

namespace Device
{
    public class QueryItem
    {
        public byte IndexPoll { get; set; }
        public ushort Channel { get; set; }
        public QueryCode Code { get; set; }
        public ushort PointsToQuery { get; set; }
        public ReadHoldingInputRegistersResponse Response { get; set; }
        public ModbusMaster modbusMaster { get; set; }
        public byte SlaveAddress { get; set; }
        public Type DataType { get; set; }
    }

    public class CommandItem
    {
        public byte IndexPoll { get; set; }
        public ushort Channel { get; set; }
        public CommandCode Code { get; set; }
        public ushort PointsToQuery { get; set; }
        public ReadHoldingInputRegistersResponse Response { get; set; }
        public ModbusMaster modbusMaster { get; set; }
        public byte SlaveAddress { get; set; }
        public Type DataType { get; set; }
    }

    public class ChannelRegister
    {
        public ushort ChannelStatus { get; set; }
        public ushort IntegerSignal { get; set; }
        public ushort FloatSignal { get; set; }
        public ushort Animation { get; set; }
        public ushort WirelessStatus { get; set; }
    }
}
