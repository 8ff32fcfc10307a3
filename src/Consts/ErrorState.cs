using System;

namespace Jaltelio.Common.Hardware.WaterMeter.Genesis.GenesisCore.Consts
{
    /// <summary>
    /// Error state according to GEN-RF FW V2.3 expanded table
    /// </summary>
    [Flags]
    public enum ErrorState
    {
        /// <summary>
        /// Zero means no bit is set, so HasFlag(None) is always true. Test for no error with
        /// equality instead.
        /// </summary>
        None = 0,
        /// <summary> 1- Initialization Failed </summary>
        InitFailed = 0x01,
        /// <summary> 2- Measurement Failed </summary>
        MeasurementFailed = 0x02,
        /// <summary> 4- Communication error with Port Request </summary>
        ComErrorRequestPort = 0x04,
        /// <summary> 8- Communication error with Led </summary>
        ComErrorLed = 0x08,
        /// <summary> 16- Communication error with Pulse </summary>
        ComErrorPulse = 0x10,
        /// <summary> 32- Error during Baseline correction (VQRefmesured too far from reference value)     </summary>
        ErrorQRef = 0x20,
        /// <summary> 64- Calibration Failed </summary>
        CalibrationFailed = 0x40,
        /// <summary> 128- Calibration out of range </summary>
        CalibrationOutOfRange = 0x80,
        /// <summary> 256- Fatal errors (see entering PAF/DAF)     </summary>
        FatalError = 0x100
    }
}
