using System;
using System.Collections.Generic;

using Jaltelio.Common.CommonCore.Consts;
using Jaltelio.Common.Hardware.Interfaces.Protocols.TransmitProtocol;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.Applications;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.GenesisConfig;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.GenesisCore.Consts;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.Registers;
using Jaltelio.Common.Hardware.WaterMeter.WaterMeterCore;

namespace Jaltelio.Common.Hardware.WaterMeter.Genesis.GenesisCore
{
    /// <summary> Interface for a genesis water meter</summary>
    public interface IGenesisMeter : IMeter, IDisposable
    {
        /// <summary> Gets the product identifier. </summary>
        string PcbId { get; }

        /// <summary> Gets or sets a value indicating whether to check the reboot ctr.</summary>
        ///  <value>True to check reboot counter, false otherwise.</value>
        bool CheckRebootCtr { get; set; }

        /// <summary> Gets the interface information. </summary>
        InterfaceInfo InterfaceInfo { get; }

        /// <summary> Gets a value indicating whether the interface supports FW version. </summary>
        bool InterfaceSupportsFwVersion { get; }

        /// <summary> Gets the transmit protocol. </summary>
        ITransmitProtocol TransmitProtocol { get; }

        /// <summary>
        ///     Checks the region then size then Lut Crc
        /// </summary>
        void CheckRegionSizeLutCrc();

#pragma warning disable S1452
        /// <summary> Meter application list version. </summary>
        List<MeterApplications> MeterAppListVersion { get; }
#pragma warning restore S1452

        /// <summary> Gets a value indicating whether a user is logged on. </summary>
        bool IsLoggedOn { get; }

        /// <summary> Gets the core revision. </summary>
        int? CoreRevision { get; }

        /// <summary> Gets the string core revision. </summary>
        string StrCoreRevision { get; }

        /// <summary> Gets the fw version. </summary>
        string FwVersion { get; }

        /// <summary> Gets the installed FW version (uint32)</summary>
        uint? InstalledFwVersion { get; }

        /// <summary> Gets the lut crc. </summary>
        string LutCrc { get; }

        /// <summary> Gets the size of the meter. </summary>
        string MeterSize { get; }

        /// <summary> Gets or sets the meter length. </summary>
        string MeterLength { get; set; }

        /// <summary> Gets a value indicating whether the pressure sensor assembled. </summary>
        bool PressureSensorAssembled { get; }

        /// <summary> Gets the region. </summary>
        string Region { get; }

        /// <summary> Gets the radio frequency in Mhz. </summary>
        int? RadioFrequencyMhz { get; }

        /// <summary> Gets or sets the metrology upgrade permission. </summary>
        byte MetrologyUpgradePermission { get; set; }

        /// <summary> Gets or sets the order number. </summary>
        int OrderNumber { get; set; }

        /// <summary> Gets or sets the radio address. </summary>
        long RadioAddress { get; set; }

        /// <summary> Gets the configuration. </summary>
        ProcessConfig Configuration { get; }

        /// <summary> Gets or sets the customer serial number. </summary>
        string CustomerSerialNumber { get; set; }

        /// <summary> Gets a value indicating whether [unlock essential properties]. </summary>
        bool UnlockEssentialProperties { get; }

        /// <summary>Enable property change ability.</summary>
        /// <param name="unlockPropertyChange">The unlock property change.</param>
        bool EnablePropertyChangeAbility(bool unlockPropertyChange);

        //-- ---------------------------------------------------------------------------------------------
        // Setters
        //-- ---------------------------------------------------------------------------------------------

        /// <summary>
        ///     Sets the size of the meter.
        /// </summary>
        /// <typeparam name="T">  Generic type parameter for the meter size. </typeparam>
        /// <param name="meterSize"> Size of the meter. </param>
        /// <returns> true if it succeeds, false if it fails. </returns>
        bool SetMeterSize<T>(T meterSize);

        /// <summary>
        ///     Sets the pressure sensor assembled.
        /// </summary>
        /// <param name="pressureSensorAssembled"> true to pressure sensor assembled. </param>
        /// <returns> true if it succeeds, false if it fails. </returns>
        bool SetPressureSensorAssembled(bool pressureSensorAssembled);

        /// <summary> Resets the alarm. </summary>
        /// <param name="clear"> The clear. </param>
        void ResetAlarm(Alarm clear);

        /// <summary> Pushes a progress. </summary>
        /// <param name="progressName"> Name of the progress. </param>
        /// <param name="version">      The version. </param>
        StatusReturn PushProgress(string progressName, string version);

        /// <summary>
        ///     Clears the password.
        /// </summary>
        void ClearPassword();

        //-- ---------------------------------------------------------------------------------------------
        // Register functions
        //-- ---------------------------------------------------------------------------------------------

        /// <summary> Store all configurations. </summary>
        bool StoreAllConfigurations();

        /// <summary> Relogins this object. </summary>
        bool ReLogin();

        /// <summary> Gets a meter registers. </summary>
        /// <returns> The configuration registers definitions. </returns>
        MeterRegisters GetConfigRegistersDefinitions();

        /// <summary> Reboots the genesis. </summary>
        StatusReturn RebootGenesis();

        /// <summary> Writes a register. </summary>
        /// <typeparam name="T"> Generic type parameter. </typeparam>
        /// <param name="regName">            Name of the register. </param>
        /// <param name="value">              The value. </param>
        /// <param name="waitForResult">      (Optional) True to wait for result. </param>
        /// <param name="checkRegister">      (Optional) True to check register. </param>
        /// <param name="skipRetryErrorCode"> (Optional) The skip retry error code. </param>
        /// <returns> true if it succeeds, false if it fails. </returns>
        bool WriteRegister<T>(string regName, T value, bool waitForResult = true, bool checkRegister = false,
            ushort skipRetryErrorCode = 4);

        /// <summary> Reads a register. </summary>
        /// <param name="regName">            Name of the register. </param>
        /// <param name="expectedLength">     (Optional) Length of the expected. </param>
        /// <param name="skipRetryErrorCode"> (Optional) The skip retry error code. </param>
        /// <returns> The register. </returns>
        byte[] ReadRegister(string regName, int? expectedLength = null, ushort skipRetryErrorCode = 4);

        /// <summary> Clears the alarm. </summary>
        void ClearAlarm();
    }
}
