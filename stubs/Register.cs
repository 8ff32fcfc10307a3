// Working replacement for the maker's register name constants, for the registers that the
// station code uses.
namespace Jaltelio.Common.Hardware.WaterMeter.Genesis.Registers
{
    /// <summary> Names of the registers that the station code uses, "APP_Name". </summary>
    public static class Register
    {
        public static class System
        {
            public const string PcbId = "SYSTEM_PcbId";
            public const string FwVersion = "SYSTEM_FwVersion";
            public const string CoreRevision = "SYSTEM_CoreRevision";
            public const string Region = "SYSTEM_Region";
            public const string TriggerReboot = "SYSTEM_TriggerReboot";
        }

        public static class Customer
        {
            public const string TriggerAlarmCancel = "CUSTOMER_TriggerAlarmCancel";
            public const string RebootCount = "CUSTOMER_RebootCount";
            public const string MeterLength = "CUSTOMER_MeterLength";
            public const string OrderNumber = "CUSTOMER_OrderNumber";
            public const string SerialNumber = "CUSTOMER_SerialNumber";
        }

        public static class Genesisflow
        {
            public const string CalFactor1 = "GENESISFLOW_CalFactor1";
            public const string CalFactor2 = "GENESISFLOW_CalFactor2";
            public const string CalFactor3 = "GENESISFLOW_CalFactor3";
            public const string ZeroOffset1 = "GENESISFLOW_ZeroOffset1";
            public const string ZeroOffset2 = "GENESISFLOW_ZeroOffset2";
            public const string ZeroOffset3 = "GENESISFLOW_ZeroOffset3";
            public const string LedMode = "GENESISFLOW_LedMode";
            public const string MeterSize = "GENESISFLOW_MeterSize";
            public const string LookupFileCrc = "GENESISFLOW_LookupFileCrc";
            public const string UpgradePermission = "GENESISFLOW_UpgradePermission";
        }

        public static class Sensusradio
        {
            public const string SystemState = "SENSUSRADIO_SystemState";
            public const string Frequency = "SENSUSRADIO_Frequency";
            public const string PressureSensorAssembled = "SENSUSRADIO_PressureSensorAssembled";
            public const string RadioAddress = "SENSUSRADIO_RadioAddress";
        }

        public static class Metrologyasst
        {
            public const string PulseEvenDistribution = "METROLOGYASST_PulseEvenDistribution";
            public const string PulseMode = "METROLOGYASST_PulseMode";
        }

        public static class Irda
        {
            public const string PulseSequence = "IRDA_PulseSequence";
        }

        public static class Powermon
        {
            public const string BatteryExceededSeconds = "POWERMON_BatteryExceededSeconds";
            public const string BatteryDrainedLoad = "POWERMON_BatteryDrainedLoad";
            public const string BatteryQuantity = "POWERMON_BatteryQuantity";
            public const string BatteryInitialLoad = "POWERMON_BatteryInitialLoad";
            public const string StoreConfiguration = "POWERMON_StoreConfiguration";
        }
    }
}
