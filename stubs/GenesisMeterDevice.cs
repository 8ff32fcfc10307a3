// Stand-in for the Genesis water meter, a device that can't be had here. It installs the
// applications of a GenesisConfigDefaults.json file and answers the transmit protocol from
// register bytes that it keeps in memory. Hosts plug it in at a port name for RequestPort.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Jaltelio.Common.Hardware.Interfaces.Protocols.TransmitProtocol;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.Registers.Json;
using Newtonsoft.Json;

namespace StandIns
{
    /// <summary> A Genesis meter in memory: reads without login, writes only when logged on. </summary>
    public class GenesisMeterDevice : ITransmitProtocol
    {
        #region Variables

        private static readonly Dictionary<string, GenesisMeterDevice> Ports = new Dictionary<string, GenesisMeterDevice>();

        private readonly string _password;
        private readonly Dictionary<int, uint> _appVersions = new Dictionary<int, uint>();
        private readonly Dictionary<string, (int App, int Reg)> _addresses = new Dictionary<string, (int App, int Reg)>();
        private readonly Dictionary<(int App, int Reg), byte[]> _registers = new Dictionary<(int App, int Reg), byte[]>();

        #endregion

        #region Constructor

        /// <summary> Installs every application section of the file but OPTICALINTERFACE at its last version. </summary>
        public GenesisMeterDevice(string configFilePath, string password)
        {
            _password = password;
            var file = JsonConvert.DeserializeObject<Dictionary<string, AppSection>>(File.ReadAllText(configFilePath));
            foreach (var section in file.Where(s => s.Key != "OPTICALINTERFACE"))
            {
                _appVersions[section.Value.Id] = (uint)(section.Value.Version.Last ?? 0);
                foreach (var register in section.Value.Registers ?? new Dictionary<string, RegisterEntry>())
                {
                    _addresses[section.Key + "_" + register.Key] = (section.Value.Id, register.Value.Id);
                }
            }
        }

        #endregion

        #region Properties

        public bool IsLoggedOn { get; private set; }

        /// <summary> True while a request port holds the device open. </summary>
        public bool IsConnected { get; internal set; }

        #endregion

        #region Public Functions

        /// <summary> Plugs the device in at a port name, in place of what was there. </summary>
        public void PlugIn(string portName)
        {
            lock (Ports)
            {
                Ports[portName] = this;
            }
        }

        /// <summary> The device plugged in at a port name, or null. </summary>
        public static GenesisMeterDevice PluggedInAt(string portName)
        {
            lock (Ports)
            {
                return portName != null && Ports.TryGetValue(portName, out var device) ? device : null;
            }
        }

        /// <summary> Sets a register's bytes, as a test or host prepares the meter. </summary>
        public void Set(string ident, byte[] value)
        {
            _registers[_addresses[ident]] = value.ToArray();
        }

        /// <summary> A register's bytes; empty until written. </summary>
        public byte[] Get(string ident)
        {
            return _registers.TryGetValue(_addresses[ident], out var value) ? value.ToArray() : new byte[0];
        }

        public ushort Login(string password)
        {
            IsLoggedOn = password == _password;
            return IsLoggedOn ? TransmitErrorCode.Done : TransmitErrorCode.Refused;
        }

        public ushort Logout()
        {
            IsLoggedOn = false;
            return TransmitErrorCode.Done;
        }

        public ushort Read(int app, int reg, int length, out byte[] value)
        {
            value = null;
            if (!_appVersions.ContainsKey(app))
            {
                return TransmitErrorCode.NoSuchApplication;
            }

            value = new byte[length];
            if (_registers.TryGetValue((app, reg), out var stored))
            {
                Array.Copy(stored, value, Math.Min(length, stored.Length));
            }

            return TransmitErrorCode.Done;
        }

        /// <summary> Stores the bytes; Store* and Trigger* registers run their action and read back 0. </summary>
        public ushort Write(int app, int reg, byte[] value)
        {
            if (!_appVersions.ContainsKey(app))
            {
                return TransmitErrorCode.NoSuchApplication;
            }

            if (!IsLoggedOn)
            {
                return TransmitErrorCode.Refused;
            }

            var ident = _addresses.FirstOrDefault(a => a.Value == (app, reg)).Key ?? "";
            var name = ident.Substring(ident.IndexOf('_') + 1);
            var isAction = name.StartsWith("Store") || name.StartsWith("Trigger");
            _registers[(app, reg)] = isAction ? new byte[value.Length] : value.ToArray();

            if (ident == "SYSTEM_TriggerReboot")
            {
                var rebootCount = Get("CUSTOMER_RebootCount");
                Array.Resize(ref rebootCount, 4);
                Set("CUSTOMER_RebootCount", BitConverter.GetBytes(BitConverter.ToUInt32(rebootCount, 0) + 1));
                IsLoggedOn = false;
            }

            return TransmitErrorCode.Done;
        }

        public ushort ReadApplicationVersion(int app, out uint version)
        {
            return _appVersions.TryGetValue(app, out version) ? TransmitErrorCode.Done : TransmitErrorCode.NoSuchApplication;
        }

        #endregion
    }
}
