using Modbus.Device;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;

namespace Device
{
    /// <summary>
    /// Provids a interface model for connect and access to modbus Ethernet or modbus serial devices.
    /// </summary>
    public interface IModbusManager
    {
        /// <summary>
        /// Raised with a severity and a text message so listeners can report information, warnings
        /// and alarms from the manager.
        /// </summary>
        event NotificationHandler UpdateStatus;
        /// <summary>
        /// Provids a modbus master to access modbus devices.
        /// </summary>
        ModbusMaster ModbusMaster { get; set; }
        /// <summary>
        /// Gets or sets unique manager name.
        /// </summary>
        string ManagerID { get; set; }

        /// <summary>
        /// Gets or sets the RTU setting parameters
        /// </summary>
        message.communication.RTUSetting rtuSetting { get; set; }
        /// <summary>
        /// Key is slave address
        /// </summary>
        [Description("Key is slave address")]
        Dictionary<byte, IModbusDevice> DeviceList { get; set; }

        /// <summary>
        /// Gets or sets the cancellation token source of the manager.
        /// </summary>
        CancellationTokenSource CancelToken { get; set; }
        /// <summary>
        /// Gets or sets this flag is true when manager is started or not.
        /// </summary>
        bool IsStarted { get; set; }
        /// <summary>
        /// Start modbus connection. Handles all modbus access background in a task.
        /// </summary>
        bool Start(int interval);
        /// <summary>
        /// Stop modbus connection. Stop modbus access.
        /// </summary>
        bool Stop();

    }
}
