// Working replacement for the maker's PortCore library: port settings and the request port,
// which leads to the meter stand-in plugged in at its name.
using System.IO;
using StandIns;

namespace Jaltelio.Common.Hardware.Interfaces.Ports.PortCore
{
    /// <summary> Name and kind of a port. </summary>
    public class PortConfig
    {
        public string PortName { get; set; }

        public string Type { get; set; }
    }

    /// <summary> The request port stored for a station slot. </summary>
    public class SlotConfig
    {
        public int Slot { get; set; }

        public PortConfig Request { get; set; }
    }

    /// <summary> The request port that leads to a meter; only one opener at a time. </summary>
    public class RequestPort
    {
        #region Variables

        private readonly PortConfig _config;

        #endregion

        #region Constructor

        public RequestPort(PortConfig config)
        {
            _config = config;
        }

        #endregion

        #region Properties

        /// <summary> The meter at the other end, while the port is open. </summary>
        internal GenesisMeterDevice Device { get; private set; }

        #endregion

        #region Public Functions

        /// <summary> Opens the port; throws an IOException where no meter is plugged in or the port is in use. </summary>
        public void Open()
        {
            if (Device != null)
            {
                return;
            }

            var device = GenesisMeterDevice.PluggedInAt(_config.PortName);
            if (device == null)
            {
                throw new IOException("No device at port " + _config.PortName);
            }

            lock (device)
            {
                if (device.IsConnected)
                {
                    throw new IOException("Port " + _config.PortName + " is in use");
                }

                device.IsConnected = true;
            }

            Device = device;
        }

        public bool IsOpen()
        {
            return Device != null;
        }

        public void Close()
        {
            if (Device == null)
            {
                return;
            }

            Device.IsConnected = false;
            Device = null;
        }

        #endregion
    }
}
