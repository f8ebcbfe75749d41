namespace Device
{
    using message.common;
    using message.communication;
    using Modbus.Device;
    using System.Collections.Generic;
    using System.ComponentModel;

    /// <summary>
    /// Interface of modbus factory
    /// </summary>
    public interface IModbusFactory
    {
        /// <summary>
        /// Updates status
        /// </summary>
        event NotificationHandler UpdateStatus;

        /// <summary>
        /// Event when data received
        /// </summary>
        event DataReceivedHandler DataReceived;

        /// <summary>
        /// Gets or sets the Factory List
        /// </summary>
        [Description("Key is TcpPort or SerialPort")]
        Dictionary<string, IModbusManager> FactoryList { get; set; }

        /// <summary>
        /// Gets or sets the Config Info
        /// </summary>
        NewModbusConfig ConfigInfo { get; set; }

        /// <summary>
        /// Gets or sets the Management Service
        /// </summary>
        IManagementSvc ManagementSvc { get; set; }

        /// <summary>
        /// Start factory service
        /// </summary>
        /// <param name="ErrorMessage">Set Error Message</param>
        /// <returns>true if success</returns>
        bool Start(ref string ErrorMessage);

        /// <summary>
        /// Stop factory service
        /// </summary>
        /// <returns>true if success</returns>
        bool Stop();

        /// <summary>
        /// Update config of modbus service
        /// </summary>
        /// <param name="ErrorMessage">Set Error Message</param>
        /// <returns>true if success</returns>
        bool UpdateConfig(ref string ErrorMessage);
    }
}
