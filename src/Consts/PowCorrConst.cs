namespace Jaltelio.Common.Hardware.WaterMeter.Genesis.GenesisCore.Consts
{
    /// <summary>
    /// constant value about power correction on battery current meter estimation 
    /// </summary>
    // ReSharper disable once InconsistentNaming
    public static class PowCorrConst
    {
        /// <summary> fw version threshold for power correction on EMEA</summary>
        public const uint EmeaFwThresholdForPowCorr = 0x1300;
        /// <summary> fw version threshold for power correction on NA FPS</summary>
        public const uint NaFwThresholdForPowCorr = 0x2006;

        /// <summary> min NA current value</summary>
        public const double MinNaCurrent_uA = 119;
        /// <summary> min EMEA current value in RF mode</summary>
        public const double MinEmeaRadioRfModeCurrent_uA = 136;
        /// <summary> min EMEA current value in TF_X mode</summary>
        public const double MinEmeaRadioTfxModeCurrent_uA = 155;

        //-----------------------------------------------------------------------------
        // Republication and regression
        //-----------------------------------------------------------------------------
        /// <summary> fix constant to apply if the meter is newly produced (no publication)</summary>
        public const double FixProductionCurrent_uA = 160;
        /// <summary>fix constant for NA missed publication</summary>
        public const double FixNaCurrent_uA = 132;
        /// <summary>fix constant for EMEA in RF mode to apply +17µA </summary>
        public const double FixEmeaRadioRfModeCurrent_uA = 153;
        /// <summary> fix constant for EMEA in TF_X mode to apply +19µA</summary>
        public const double FixEmeaRadioTfxModeCurrent_uA = 174;

        //-----------------------------------------------------------------------------
        // /Republication and regression
        //-----------------------------------------------------------------------------

        /// <summary> constant for report length in mode 1 to 4 and meter parity flag=0 </summary>
        public const uint PulseReportLengthMode1To4Even0 = 8;
        /// <summary> constant for report length in mode 1 to 4 and meter parity flag=1  </summary>
        public const uint PulseReportLengthMode1To4Even1 = 10;
        /// <summary> constant for report length in mode 5\6 and meter parity flag=0 </summary>
        public const uint PulseReportLengthMode5To6Even0 = 6;
        /// <summary> constant for report length in mode 5\6 and meter parity flag=1  </summary>
        public const uint PulseReportLengthMode5To6Even1 = 8;

        /// <summary> TF_X mode constant =32</summary>
        public const byte AlrenoRadioSystemStateTfXModeMask = 0x20;

        /// <summary> constant to compute the supply current due to pulse generation /!\ this value is theoretical</summary>
        public const double PulseReportLengthEstimate_uA = 45.453;
    }
}
