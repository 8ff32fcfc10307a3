/*
 * Plain data holder shared with PowerCorrectionCalc: production-time values set by the caller,
 * values read from the meter, derived estimates and the resulting corrected charge.
 */
using System;

namespace Jaltelio.Common.Hardware.WaterMeter.Genesis.GenesisCore
{
    public class PowerCorrection
    {
        public string PcbId { get; set; }

        public DateTime? ProductionDateTimeUtc { get; set; }
        public uint ProductionTotalUsedSeconds_s { get; set; }
        public ulong ProductionTotalUsedCharge_uAs { get; set; }
        public byte? ProductionRadioSystemState { get; set; }
        public bool ProductionPulseAdapterIsInstalled { get; set; }
        public byte ProductionPulseMode { get; set; }
        public byte ProductionPulseSequenceCounter { get; set; }
        public bool ProductionPulseEvenDistribution { get; set; }

        /// <summary>
        /// The estimation fills the other Actual values from meter registers and the clock, but
        /// never sets ActualFwVersion or ActualPulseAdapterIsInstalled.
        /// </summary>
        public uint? ActualFwVersion { get; set; }
        public DateTime? ActualDateTimeUtc { get; set; }
        public uint ActualTotalUsedSeconds_s { get; set; }
        public ulong ActualTotalUsedCharge_uAs { get; set; }
        public byte? ActualRadioSystemState { get; set; }
        public bool ActualPulseAdapterIsInstalled { get; set; }
        public byte ActualPulseMode { get; set; }
        public byte ActualPulseSequenceCounter { get; set; }
        public bool ActualPulseEvenDistribution { get; set; }

        public bool PulseAdapterMarkedAsInstalled { get; set; }
        public int BatteryQuantity { get; set; }
        public uint InitialBatteryLoad_mAh { get; set; }
        public uint? RequiredFwVersion { get; set; }

        /// <summary>
        /// Derived by the estimation only when a pulse adapter is marked installed; otherwise they
        /// keep their earlier values.
        /// </summary>
        public uint PulseReportLength { get; set; }
        public uint PostProductionTotalUsedSeconds_s { get; set; }
        public ulong OverestimatedTotalUsedCharge_uAs { get; set; }
        public ulong FixedEstimateTotalUsedCharge_uAs { get; set; }
        public ulong MinimumTotalUsedCharge_uAs { get; set; }

        /// <summary>
        /// Null until an estimation with a marked adapter completes; CorrectPowerConsumption
        /// refuses to run while it is null.
        /// </summary>
        public ulong? CorrectedTotalUsedCharge_uAs { get; set; }
    }
}
