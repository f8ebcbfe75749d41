namespace Device
{
    using Modbus.Device;
    using message.raeinstrument;
    using System.Collections.Generic;
    using System.Threading;

    /// <summary>
    /// Data receive handler
    /// </summary>
    /// <param name="device">Received device</param>
    /// <param name="data">Data</param>
    public delegate void DataReceivedHandler(object device, object data);

    #region Interface
    /// <summary>
    /// Interface of modbus device
    /// </summary>
    public interface IModbusDevice
    {
        /// <summary>
        /// Event when got update status
        /// </summary>
        event NotificationHandler UpdateStatus;

        /// <summary>
        /// Event when data received
        /// </summary>
        event DataReceivedHandler DataReceived;

        /// <summary>
        /// Gets or sets modbus slave address
        /// </summary>
        byte SlaveAddress { get; set; }

        /// <summary>
        /// Gets or sets Cancellation Token
        /// </summary>
        CancellationTokenSource CancelToken { get; set; }

        /// <summary>
        /// Gets or sets the data list
        /// </summary>
        List<InstrumentRealtimeInfo> RealTimeDataList { get; set; }

        /// <summary>
        /// Poll the data
        /// </summary>
        /// <param name="modbusMaster">Modbus master</param>
        /// <param name="bStart">bool to determine start polling</param>
        /// <returns>true if success</returns>
        bool Poll(ModbusMaster modbusMaster, bool bStart);
    }
    #endregion
}
