// Working replacement for the maker's water meter libraries (meter batch, process settings,
// applications, static types), which can't be had here.
using System;
using System.Collections.Generic;

namespace Jaltelio.Common.Hardware.WaterMeter.WaterMeterCore
{
    /// <summary> A water meter that a station works on. </summary>
    public interface IMeter : IDisposable
    {
        void WriteLog(string message);

        void Logout();
    }

    /// <summary> The meters that a station holds at a time. </summary>
    public class MeterBatch : IDisposable
    {
        #region Variables

        private readonly List<IMeter> _meters = new List<IMeter>();

        #endregion

        #region Constructor

        public MeterBatch(string name)
        {
            Name = name;
        }

        #endregion

        #region Properties

        public string Name { get; }

        #endregion

        #region Public Functions

        public void AddMeter(IMeter meter)
        {
            _meters.Add(meter);
        }

        /// <summary> Disposes and forgets every meter of the batch. </summary>
        public void RemoveAllMeters()
        {
            foreach (var meter in _meters)
            {
                meter.Dispose();
            }

            _meters.Clear();
        }

        public void Dispose()
        {
            RemoveAllMeters();
        }

        #endregion
    }
}

namespace Jaltelio.Common.Hardware.WaterMeter.Genesis.GenesisConfig
{
    /// <summary> Settings of a station's work on a Genesis meter. </summary>
    public class ProcessConfig
    {
        public bool UseRegisterWatchService { get; set; }

        public bool UseMinMaxCheck { get; set; } = true;

        public bool AutoUpdateFiles { get; set; }

        public string Password { get; set; }
    }
}

namespace Jaltelio.Common.Hardware.WaterMeter.Genesis.Applications
{
    /// <summary> An application that the configuration defines. </summary>
    public class ApplicationDefinition
    {
        public int AppId { get; set; }

        public string AppName { get; set; }

        public long? AppVersion { get; set; }
    }

    /// <summary> An application that the meter reports installed. </summary>
    public class MeterApplications
    {
        public int AppId { get; set; }

        public string AppName { get; set; }

        public uint AppVersion { get; set; }
    }
}

namespace Jaltelio.Common.Hardware.WaterMeter.WaterMeterRegisters
{
    /// <summary> How a register's value holds: "static", "approximate" or "dynamic". </summary>
    public class StaticType
    {
        public StaticType(string value)
        {
            StaticTypeValue = value;
        }

        public string StaticTypeValue { get; }

        /// <summary> True where a written value can be read back and compared. </summary>
        public bool CheckRestoreCapability()
        {
            return StaticTypeValue == "static" || StaticTypeValue == "approximate";
        }
    }
}
