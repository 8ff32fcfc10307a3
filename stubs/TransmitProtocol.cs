// Working replacement for the maker's transmit protocol library, over the request port.
using Jaltelio.Common.Hardware.Interfaces.Ports.PortCore;

namespace Jaltelio.Common.Hardware.Interfaces.Protocols.TransmitProtocol
{
    /// <summary> Requests to a meter; every call answers an error code, 0 = done. </summary>
    public interface ITransmitProtocol
    {
        ushort Login(string password);

        ushort Logout();

        ushort Read(int app, int reg, int length, out byte[] value);

        ushort Write(int app, int reg, byte[] value);

        ushort ReadApplicationVersion(int app, out uint version);
    }

    /// <summary> Error codes of the transmit protocol. </summary>
    public static class TransmitErrorCode
    {
        public const ushort Done = 0;
        public const ushort Refused = 1;
        public const ushort PortNotOpen = 2;
        public const ushort NoSuchApplication = 4;
    }

    /// <summary> The transmit protocol over a request port. </summary>
    public class RequestPortTransmitProtocol : ITransmitProtocol
    {
        #region Variables

        private readonly RequestPort _port;

        #endregion

        #region Constructor

        public RequestPortTransmitProtocol(RequestPort port)
        {
            _port = port;
        }

        #endregion

        #region Public Functions

        public ushort Login(string password)
        {
            return _port.IsOpen() ? _port.Device.Login(password) : TransmitErrorCode.PortNotOpen;
        }

        public ushort Logout()
        {
            return _port.IsOpen() ? _port.Device.Logout() : TransmitErrorCode.PortNotOpen;
        }

        public ushort Read(int app, int reg, int length, out byte[] value)
        {
            value = null;
            return _port.IsOpen() ? _port.Device.Read(app, reg, length, out value) : TransmitErrorCode.PortNotOpen;
        }

        public ushort Write(int app, int reg, byte[] value)
        {
            return _port.IsOpen() ? _port.Device.Write(app, reg, value) : TransmitErrorCode.PortNotOpen;
        }

        public ushort ReadApplicationVersion(int app, out uint version)
        {
            version = 0;
            return _port.IsOpen() ? _port.Device.ReadApplicationVersion(app, out version) : TransmitErrorCode.PortNotOpen;
        }

        #endregion
    }
}
