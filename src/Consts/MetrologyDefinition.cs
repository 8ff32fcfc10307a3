namespace Jaltelio.Common.Hardware.WaterMeter.Genesis.GenesisCore.Consts
{

    /// <summary>
    /// common constant values about metrology used in determination of 
    /// metrology pwd in generator package and in genesis metrology class 
    /// </summary>
    public static class MetrologyDefinition
    {
        /// <summary> name of metrology </summary>
        public const string MetrologyName = "GENESISFLOW";

        /// <summary> upgrade permission value </summary>
        public const byte MetrologyUpgradePermitted = 255;
    }
}
