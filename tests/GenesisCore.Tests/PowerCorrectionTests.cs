/*
 * Checks PowerCorrectionCalc against a GenesisMeterDevice preloaded with region, radio state,
 * pulse settings and battery counters. The estimation step fills the fields of a shared
 * PowerCorrection object, and the correction step writes a charge into the drained-load register.
 * Every test calls PowerCorrEstimation and checks its estimates before it calls
 * CorrectPowerConsumption.
 */
using Jaltelio.Common.Hardware.WaterMeter.Genesis.GenesisCore;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.Registers;
using StandIns;
using Xunit;

namespace GenesisCore.Tests
{
    public class PowerCorrectionTests
    {
        /// <summary>
        /// Writes every register the calculation reads, then returns the opened meter. The device
        /// keeps its values, so the out parameter lets a test read back what the correction wrote.
        /// RegisterConverter sets the byte width of the counters from the uint and ulong parameter
        /// types.
        /// </summary>
        private static GenesisMeter Meter(out GenesisMeterDevice device, byte region, byte pulseMode, bool even, uint seconds, ulong drained)
        {
            var meter = TestMeter.Open(out device);
            device.Set(Register.System.Region, new[] { region });
            // Every test uses the same radio system state byte. Only region, pulse mode,
            // distribution and the two battery counters vary between tests.
            device.Set(Register.Sensusradio.SystemState, new byte[] { 0x20 });
            device.Set(Register.Metrologyasst.PulseMode, new[] { pulseMode });
            device.Set(Register.Metrologyasst.PulseEvenDistribution, RegisterConverter.ValueToByteArray(even));
            device.Set(Register.Powermon.BatteryExceededSeconds, RegisterConverter.ValueToByteArray(seconds));
            device.Set(Register.Powermon.BatteryDrainedLoad, RegisterConverter.ValueToByteArray(drained));
            return meter;
        }

        [Fact]
        public void EmeaTfxMeterWithAdapterGetsTheCorrectedCharge()
        {
            // Region 0, pulse mode 2, even distribution, 1000 exceeded seconds and 1000000 drained
            // load. With 100 production seconds, the estimate leaves 1000 - 100 = 900
            // post-production seconds.
            using (var meter = Meter(out var device, 0, 2, true, 1000, 1000000))
            {
                var powCorr = new PowerCorrection { ProductionTotalUsedSeconds_s = 100, ProductionPulseAdapterIsInstalled = true };
                var calc = new PowerCorrectionCalc(meter, powCorr);

                Assert.True(calc.PowerCorrEstimation());
                Assert.False(meter.IsLoggedOn);
                Assert.Equal(900u, powCorr.PostProductionTotalUsedSeconds_s);
                Assert.Equal(10u, powCorr.PulseReportLength);
                Assert.Equal(409077ul, powCorr.OverestimatedTotalUsedCharge_uAs);
                Assert.Equal(155000ul, powCorr.MinimumTotalUsedCharge_uAs);
                Assert.Equal(174000ul, powCorr.FixedEstimateTotalUsedCharge_uAs);
                // The corrected charge is the drained load less the overestimate: 1000000 - 409077
                // = 590923. The correction then writes exactly that value back to the register.
                Assert.Equal(590923ul, powCorr.CorrectedTotalUsedCharge_uAs);

                Assert.True(calc.CorrectPowerConsumption());
                Assert.Equal(590923ul, RegisterConverter.ByteArrayToValue<ulong>(device.Get(Register.Powermon.BatteryDrainedLoad)));
            }
        }

        [Fact]
        public void WithoutAdapterNothingIsCorrected()
        {
            using (var meter = Meter(out var device, 0, 2, true, 1000, 1000000))
            {
                // A default PowerCorrection has no pulse adapter flag. The estimate still
                // succeeds, but it produces no corrected charge, so the correction reports false
                // and the 1000000 drained load stays as it was.
                var powCorr = new PowerCorrection();
                var calc = new PowerCorrectionCalc(meter, powCorr);

                Assert.True(calc.PowerCorrEstimation());
                Assert.Null(powCorr.CorrectedTotalUsedCharge_uAs);
                Assert.False(calc.CorrectPowerConsumption());
                Assert.Equal(1000000ul, RegisterConverter.ByteArrayToValue<ulong>(device.Get(Register.Powermon.BatteryDrainedLoad)));
            }
        }

        [Fact]
        public void NaMeterBelowTheMinimumGetsTheMinimum()
        {
            // Region 1, pulse mode 5, uneven distribution, a large exceeded-seconds count and a
            // small drained load. The estimated corrected charge comes out as 0, yet after the
            // correction the register holds 4760000000 rather than 0.
            using (var meter = Meter(out var device, 1, 5, false, 40000000, 200000))
            {
                var powCorr = new PowerCorrection { ProductionPulseAdapterIsInstalled = true };
                var calc = new PowerCorrectionCalc(meter, powCorr);

                Assert.True(calc.PowerCorrEstimation());
                Assert.Equal(0ul, powCorr.CorrectedTotalUsedCharge_uAs);
                Assert.True(calc.CorrectPowerConsumption());
                Assert.Equal(4760000000ul, RegisterConverter.ByteArrayToValue<ulong>(device.Get(Register.Powermon.BatteryDrainedLoad)));
            }
        }
    }
}
