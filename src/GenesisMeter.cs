/*
 * Wraps one Genesis water meter reached through a request port. Registers are addressed by name,
 * looked up in the definitions read from GenesisConfigDefaults.json beside the assembly, and read
 * or written as raw byte arrays through the transmit protocol. Every typed property goes through
 * ReadValue, so each get is a fresh meter read that yields null, an empty string or 0 on any
 * failure; only the PCB id is kept between calls. Essential properties can be written only after
 * EnablePropertyChangeAbility(true). Each request is attempted up to three times, and Dispose logs
 * out before closing the port.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NLog;
using Jaltelio.Common.CommonCore.Configuration;
using Jaltelio.Common.CommonCore.Consts;
using Jaltelio.Common.Hardware.Interfaces.Ports.PortCore;
using Jaltelio.Common.Hardware.Interfaces.Protocols.TransmitProtocol;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.Applications;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.GenesisConfig;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.GenesisCore.Consts;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.GenesisCore.Properties;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.Registers;
using Jaltelio.Common.Logic.SoftwareAccessHelper;

namespace Jaltelio.Common.Hardware.WaterMeter.Genesis.GenesisCore
{
    /// <summary>
    /// A Genesis water meter on a request port: its registers by name, read and written over the
    /// transmit protocol, with the definitions of GenesisConfigDefaults.json.
    /// </summary>
    public class GenesisMeter : IGenesisMeter
    {
        #region Variables

        /// <summary>
        /// The total number of attempts Send makes per request, counting the first one.
        /// </summary>
        private const int Tries = 3;

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Its definition keys carry the IsAvailable flag that the constructor sets from the
        /// installed application versions.
        /// </summary>
        private readonly MeterRegisters _meterRegisters;
        /// <summary>
        /// Set by GetPcbId and reused by PcbId. An empty string also counts as cached, so a meter
        /// without a PCB id is asked again only through a direct GetPcbId call.
        /// </summary>
        private string _pcbId;
        /// <summary>
        /// Holds the reboot counter seen at the previous login with CheckRebootCtr. It is null
        /// before the first such login, and a lifted comparison with null is false, so nothing is
        /// logged that first time.
        /// </summary>
        private uint? _rebootCount;

        #endregion

        #region Constructor

        /// <summary>
        /// Reads the configuration beside the assembly; with createRequestPort opens the port and
        /// marks the registers of the installed applications available.
        /// </summary>
        public GenesisMeter(int slot, PortConfig port, bool createRequestPort = false)
        {
            Slot = slot;
            // Where no directory can be taken from the assembly location, the file name alone is
            // used and is looked up relative to the current directory.
            var configFilePath = Path.Combine(Path.GetDirectoryName(typeof(GenesisMeter).Assembly.Location) ?? "",
                "GenesisConfigDefaults.json");
            if (!File.Exists(configFilePath))
            {
                throw new ApplicationException(Resources.StrErrorMissingConfiguration);
            }

            var reader = new GenesisConfigurationReader(configFilePath);
            _meterRegisters = new MeterRegisters(reader.ConfigRegistersDefinitions);
            InterfaceInfo = reader.InterfaceInfo;
            RequestPort = new RequestPort(port);
            TransmitProtocol = new RequestPortTransmitProtocol(RequestPort);

            // Without createRequestPort the port stays closed, MeterAppListVersion stays empty and
            // the availability flags are not touched.
            if (!createRequestPort)
            {
                return;
            }

            try
            {
                RequestPort.Open();
            }
            catch (Exception ex)
            {
                // Open failures are rethrown as ApplicationException naming the port, with the
                // original exception kept as the inner one.
                throw new ApplicationException(string.Format(Resources.StrErrorMsgComPort, port.PortName), ex);
            }

            foreach (var application in reader.ConfigApplicationDefinitions)
            {
                // A result of 0 means success. An application that does not answer is left out of
                // the list, which makes all of its registers unavailable in the loop below.
                if (TransmitProtocol.ReadApplicationVersion(application.AppId, out var version) == 0)
                {
                    MeterAppListVersion.Add(new MeterApplications
                    {
                        AppId = application.AppId, AppName = application.AppName, AppVersion = version
                    });
                }
            }

            foreach (var definition in _meterRegisters.MeterRegisterDic.Keys)
            {
                var range = definition.RegisterDetail.Version;
                // A register is available when some installed application has its AppAddress and a
                // version inside the register's Version range, where a missing First or Last
                // leaves that end open. For example, with First 0x1300, Last unset and an
                // installed version of 0x1300 the register is available, while a version of 0x1200
                // makes it unavailable.
                definition.IsAvailable = MeterAppListVersion.Any(app => app.AppId == definition.AppAddress
                    && (range?.First == null || app.AppVersion >= range.First)
                    && (range?.Last == null || app.AppVersion <= range.Last));
            }
        }

        #endregion

        #region Properties

        public int Slot { get; }

        public RequestPort RequestPort { get; }

        public ITransmitProtocol TransmitProtocol { get; }

        public ProcessConfig Configuration { get; } = new ProcessConfig();

        public InterfaceInfo InterfaceInfo { get; }

        public List<MeterApplications> MeterAppListVersion { get; } = new List<MeterApplications>();

        public bool IsLoggedOn { get; private set; }

        public bool CheckRebootCtr { get; set; }

        public bool UnlockEssentialProperties { get; private set; }

        public string PcbId => _pcbId ?? GetPcbId();

        /// <summary>
        /// True only when the interface lists supported versions and one of them equals the
        /// formatted version string. FwVersion is read from the meter again on every get.
        /// </summary>
        public bool InterfaceSupportsFwVersion => InterfaceInfo.SupportedFwVersions?.Contains(FwVersion) == true;

        public uint? InstalledFwVersion => ReadValue<uint?>(Register.System.FwVersion);

        public string FwVersion => BuildFwVersionStringFromDec(InstalledFwVersion);

        public int? CoreRevision => ReadValue<int?>(Register.System.CoreRevision);

        public string StrCoreRevision => CoreRevision?.ToString() ?? "";

        public string Region
        {
            get
            {
                // Byte 0 gives EMEA and 1 gives NA; any other byte, or a failed read, gives "",
                // which CheckRegionSizeLutCrc rejects.
                switch (ReadValue<byte?>(Register.System.Region))
                {
                    case 0:
                        return "EMEA";
                    case 1:
                        return "NA";
                    default:
                        return "";
                }
            }
        }

        /// <summary>
        /// Formatted as eight upper-case hex digits with leading zeros, so 0x00ABCDEF gives
        /// "00ABCDEF"; a failed read gives "".
        /// </summary>
        public string LutCrc => ReadValue<uint?>(Register.Genesisflow.LookupFileCrc)?.ToString("X8") ?? "";

        public string MeterSize
        {
            get
            {
                var size = ReadValue<byte?>(Register.Genesisflow.MeterSize);
                // The byte is cast to the MeterSize enum and returned as its member name; a byte
                // with no matching member comes out as its number in text, as Enum.ToString does.
                return size == null ? "" : ((Consts.MeterSize)size).ToString();
            }
        }

        public string MeterLength
        {
            get => ReadValue<string>(Register.Customer.MeterLength) ?? "";
            set => WriteEssentialProperty(Register.Customer.MeterLength, value);
        }

        /// <summary>
        /// True only when the read succeeds and decodes to true; a failed read gives false.
        /// </summary>
        public bool PressureSensorAssembled => ReadValue<bool?>(Register.Sensusradio.PressureSensorAssembled) == true;

        public int? RadioFrequencyMhz => ReadValue<int?>(Register.Sensusradio.Frequency);

        public byte MetrologyUpgradePermission
        {
            get => ReadValue<byte?>(Register.Genesisflow.UpgradePermission) ?? 0;
            set => WriteEssentialProperty(Register.Genesisflow.UpgradePermission, value);
        }

        public int OrderNumber
        {
            get => ReadValue<int?>(Register.Customer.OrderNumber) ?? 0;
            set => WriteEssentialProperty(Register.Customer.OrderNumber, value);
        }

        public long RadioAddress
        {
            get => ReadValue<long?>(Register.Sensusradio.RadioAddress) ?? 0;
            set => WriteEssentialProperty(Register.Sensusradio.RadioAddress, value);
        }

        public string CustomerSerialNumber
        {
            get => ReadValue<string>(Register.Customer.SerialNumber) ?? "";
            set => WriteEssentialProperty(Register.Customer.SerialNumber, value);
        }

        #endregion

        #region Public Functions

        /// <summary> 0x1300 gives "13.00": the high byte, then the low byte as two hex digits. </summary>
        public static string BuildFwVersionStringFromDec(long? version)
        {
            // The high part is printed in hex without padding and the low byte as two hex digits,
            // so 0x2006 gives "20.06" and 0x1A05 gives "1A.05".
            return version == null ? "" : $"{version >> 8:X}.{version & 0xFF:X2}";
        }

        /// <summary> The PCB id as text, "" where the meter gives none. </summary>
        public string GetPcbId()
        {
            _pcbId = ReadValue<string>(Register.System.PcbId) ?? "";
            return _pcbId;
        }

        /// <summary> Logs on with the configured password; with CheckRebootCtr logs a reboot since the previous login. </summary>
        public bool Login()
        {
            // Only a result code of 0 counts as logged on.
            IsLoggedOn = TransmitProtocol.Login(Configuration.Password) == 0;
            if (IsLoggedOn && CheckRebootCtr)
            {
                var rebootCount = ReadValue<uint?>(Register.Customer.RebootCount);
                // The lifted comparison is false when either count is null, so a failed read logs
                // nothing. The stored baseline then becomes null, and the next login also logs
                // nothing.
                if (rebootCount > _rebootCount)
                {
                    WriteLog($"Meter rebooted since the previous login: reboot counter {_rebootCount} -> {rebootCount}");
                }

                _rebootCount = rebootCount;
            }

            return IsLoggedOn;
        }

        public void Logout()
        {
            TransmitProtocol.Logout();
            // The flag is cleared whatever the meter answered, because Logout returns no result.
            IsLoggedOn = false;
        }

        public bool ReLogin()
        {
            Logout();
            return Login();
        }

        public void ClearPassword()
        {
            // Later logins send a null password until a new one is set.
            Configuration.Password = null;
            Logout();
        }

        public bool EnablePropertyChangeAbility(bool unlockPropertyChange)
        {
            // Only sets the flag, without talking to the meter. The flag gates SetMeterSize,
            // SetPressureSensorAssembled and the essential property setters.
            UnlockEssentialProperties = unlockPropertyChange;
            return true;
        }

        /// <summary> T: the MeterSize enum, its name, or a number. </summary>
        public bool SetMeterSize<T>(T meterSize)
        {
            if (!UnlockEssentialProperties)
            {
                return false;
            }

            object size = meterSize;
            // A string is parsed as a member name, and Enum.Parse throws on an unknown name. Any
            // other value goes through Convert.ToByte, so an enum member gives its number and a
            // number above 255 throws OverflowException.
            var value = size is string name ? (byte)Enum.Parse<Consts.MeterSize>(name) : Convert.ToByte(size);
            return WriteRegister(Register.Genesisflow.MeterSize, value);
        }

        public bool SetPressureSensorAssembled(bool pressureSensorAssembled)
        {
            // While locked this returns false without writing anything.
            return UnlockEssentialProperties && WriteRegister(Register.Sensusradio.PressureSensorAssembled, pressureSensorAssembled);
        }

        public void ResetAlarm(Alarm clear)
        {
            WriteRegister(Register.Customer.TriggerAlarmCancel, (int)clear);
        }

        public void ClearAlarm()
        {
            ResetAlarm(Alarm.ALL);
        }

        /// <summary> Triggers a reboot; the meter logs off. </summary>
        public StatusReturn RebootGenesis()
        {
            // IsLoggedOn is cleared even if the reboot write failed.
            var written = WriteRegister(Register.System.TriggerReboot, 1);
            IsLoggedOn = false;
            return written ? StatusReturn.Success : StatusReturn.Failure;
        }

        /// <summary> Writes 1 to each available Store* register. </summary>
        public bool StoreAllConfigurations()
        {
            // Collects the available definitions whose names start with "Store" and writes each
            // distinct ident once. ToList runs every write before All checks the results, so one
            // failed store does not skip the rest.
            return _meterRegisters.MeterRegisterDic.Keys
                .Where(definition => definition.IsAvailable && definition.RegisterName.StartsWith("Store"))
                .Select(definition => definition.GetIdent()).Distinct()
                .Select(ident => WriteRegister(ident, 1)).ToList().All(written => written);
        }

        /// <summary> Tells the final-check service the progress of this meter. </summary>
        public StatusReturn PushProgress(string progressName, string version)
        {
            // The base URL is joined as it stands, so it must already end with the path separator.
            // Reading PcbId may read the meter if the id is not cached yet.
            var url = $"{ServiceUrls.GenesisFinalCheckServiceUrl()}PushProgress?PcbID={Uri.EscapeDataString(PcbId)}" +
                      $"&Progress={Uri.EscapeDataString(progressName)}&Version={Uri.EscapeDataString(version)}";
            // Any non-null response counts as success.
            return LocalWebRequest.GetRequest(url, throwOnError: false) != null ? StatusReturn.Success : StatusReturn.Failure;
        }

        /// <summary> Throws at the first of region, meter size and LUT CRC that is not valid. </summary>
        public void CheckRegionSizeLutCrc()
        {
            // Region, meter size and LUT CRC are checked in this order, so the exception names the
            // first invalid value; each property is a fresh meter read.
            var region = Region;
            if (region != "EMEA" && region != "NA")
            {
                throw new ApplicationException("Invalid region: " + region);
            }

            var meterSize = MeterSize;
            // This rejects "" from a failed read, text that does not parse as the enum, and any
            // size at or above DNMAX.
            if (!Enum.TryParse(meterSize, out Consts.MeterSize size) || size >= Consts.MeterSize.DNMAX)
            {
                throw new ApplicationException("Invalid meter size: " + meterSize);
            }

            var lutCrc = LutCrc;
            // This rejects a failed read and an all-zero CRC.
            if (lutCrc == "" || lutCrc == "00000000")
            {
                throw new ApplicationException("Invalid LUT CRC: " + lutCrc);
            }
        }

        public MeterRegisters GetConfigRegistersDefinitions()
        {
            return _meterRegisters;
        }

        /// <summary> Length is expectedLength or the register's size; up to 3 tries, none again after the skip code; null on failure. </summary>
        public byte[] ReadRegister(string regName, int? expectedLength = null, ushort skipRetryErrorCode = 4)
        {
            var definition = FindDefinition(regName);
            if (definition == null)
            {
                return null;
            }

            byte[] value = null;
            // expectedLength overrides the defined size. The closure assigns value on each
            // attempt, so the data from the last attempt is what gets returned.
            var code = Send(() => TransmitProtocol.Read(definition.AppAddress, definition.RegAddressInApp,
                expectedLength ?? definition.DataSize, out value), skipRetryErrorCode);
            if (code != 0)
            {
                WriteLog($"Read of {regName} failed with code {code}");
                return null;
            }

            return value;
        }

        /// <summary>
        /// Writes the value fitted to the register's size (zero-padded or cut); with the min/max
        /// check on, a value out of range is not sent.
        /// </summary>
        public bool WriteRegister<T>(string regName, T value, bool waitForResult = true, bool checkRegister = false,
            ushort skipRetryErrorCode = 4)
        {
            var definition = FindDefinition(regName);
            if (definition == null)
            {
                return false;
            }

            var raw = RegisterConverter.ValueToByteArray(value);
            var bytes = new byte[definition.DataSize];
            // The value is fitted to the register's DataSize: shorter data keeps its trailing
            // bytes zero and longer data is cut at the end. For example, a uint 0x1234 in a 4-byte
            // register becomes 34 12 00 00.
            Array.Copy(raw, bytes, Math.Min(raw.Length, bytes.Length));

            // The range check runs only when UseMinMaxCheck is on. An out-of-range value is logged
            // and never sent.
            if (Configuration.UseMinMaxCheck && RegisterCheck.CheckRange(definition, bytes, out var message, false) != StatusReturn.Success)
            {
                WriteLog(message);
                return false;
            }

            Func<ushort> write = () => TransmitProtocol.Write(definition.AppAddress, definition.RegAddressInApp, bytes);
            if (!waitForResult)
            {
                // Only one attempt is made here, its result code is ignored and the method carries
                // on as if the write succeeded; only checkRegister can still catch a failure.
                write();
            }
            else
            {
                var code = Send(write, skipRetryErrorCode);
                if (code != 0)
                {
                    WriteLog(string.Format(Resources.StrErrorMsgRegisterWrite, regName) + $", code {code}");
                    return false;
                }
            }

            // The read-back uses the defined length, and a failed read counts as a mismatch.
            if (checkRegister && ReadRegister(regName)?.SequenceEqual(bytes) != true)
            {
                WriteLog(string.Format(Resources.StrErrorMsgRegisterWrite, regName) + ", read back differs");
                return false;
            }

            return true;
        }

        public void WriteLog(string message)
        {
            Logger.Info($"Slot {Slot}: {message}");
        }

        public void Dispose()
        {
            // Logout goes over the port, so it must come before Close.
            Logout();
            RequestPort.Close();
        }

        #endregion

        #region Private Functions

        /// <summary>
        /// Throws while the lock is on. Once unlocked, the WriteRegister result is not passed back
        /// to the property setter that called it.
        /// </summary>
        private void WriteEssentialProperty<T>(string regName, T value)
        {
            if (!UnlockEssentialProperties)
            {
                throw new ApplicationException("Property change is locked: " + regName);
            }

            WriteRegister(regName, value);
        }

        private T ReadValue<T>(string regName)
        {
            var value = ReadRegister(regName);
            // A failed read gives default(T): null for strings and nullable types, which the
            // properties map to "", 0 or false.
            return value == null ? default : RegisterConverter.ByteArrayToValue<T>(value);
        }

        private RegisterDefinition FindDefinition(string regName)
        {
            try
            {
                // An unknown name throws inside the lookup; it is logged here and becomes null, so
                // reads give null and writes give false.
                return _meterRegisters.GetRegisterDefinitionByName(regName);
            }
            catch (Exception)
            {
                WriteLog(string.Format(Resources.StrErrorMsgRegisterNotFound, regName));
                return null;
            }
        }

        /// <summary>
        /// Returns the first result that is 0 or equal to the skip code, or otherwise the last of
        /// three. For example, codes 5, 5, 0 give 0; 5 then 4 with skip code 4 stop at 4; and 5, 5,
        /// 5 give 5.
        /// </summary>
        private static ushort Send(Func<ushort> request, ushort skipRetryErrorCode)
        {
            ushort code = 0;
            for (var tries = 0; tries < Tries; tries++)
            {
                code = request();
                if (code == 0 || code == skipRetryErrorCode)
                {
                    break;
                }
            }

            return code;
        }

        #endregion
    }
}
