namespace Jaltelio.Common.Hardware.WaterMeter.Genesis.GenesisCore.Consts
{
    /// <summary>
    /// list of led mode
    /// </summary>
    public enum LedMode
    {
        /// <summary>
        /// The flow test and calib data and bend correct mode
        /// </summary>
        FlowTestAndCalibDataAndBendCorrect = 7,

        /// <summary>
        /// The flow test and calib data mode;
        /// </summary>
        FlowTestAndCalibData = 6,

        /// <summary>
        /// The test mode
        /// </summary>
        FlowTestData = 4,

        /// <summary>
        /// The calib data mode
        /// </summary>
        CalibData = 3,

        /// <summary>
        /// The off mode
        /// </summary>
        Off = 0,

        /// <summary>The unknown led mode, needed by interface</summary>
        Unknown = -1
    }
}
