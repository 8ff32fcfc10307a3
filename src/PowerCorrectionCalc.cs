/*
 * Estimates a corrected battery drained charge for a meter and writes it back, using a shared
 * PowerCorrection object that carries production-time values in and receives readings and
 * estimates. PowerCorrEstimation must run first: it reads meter registers, derives a
 * pulse-reporting overestimate and region-based bounds, and leaves a corrected value.
 * CorrectPowerConsumption then clamps that value and, when it differs from the meter's reading,
 * writes and stores it on the meter. Each method logs out again if the meter was not logged on
 * beforehand; the estimation does so only after a successful ReLogin.
 */
using System;
using System.Linq;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.GenesisCore.Consts;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.Registers;

namespace Jaltelio.Common.Hardware.WaterMeter.Genesis.GenesisCore
{
    public class PowerCorrectionCalc
    {
        private readonly GenesisMeter _currentGenesis;
        private readonly PowerCorrection _powCorr;

        public PowerCorrectionCalc(GenesisMeter currentGenesis, PowerCorrection powCorr)
        {
            _currentGenesis = currentGenesis;
            _powCorr = powCorr;
        }

        /// <summary>
        /// Returns false for missing inputs or a failed ReLogin, and true otherwise, including when
        /// no adapter is marked and CorrectedTotalUsedCharge_uAs stays null, which makes
        /// CorrectPowerConsumption refuse later.
        /// </summary>
        public bool PowerCorrEstimation()
        {
            if (_currentGenesis == null || _powCorr == null) return false;

            // Captured before ReLogin so a session opened here can be closed without ending one
            // the caller already held.
            var wasLoggedOn = _currentGenesis.IsLoggedOn;

            var reLoggedIn = _currentGenesis.ReLogin();

            if (reLoggedIn)
            {
                // Cleared first so the early return below leaves null rather than a value from an
                // earlier run.
                _powCorr.CorrectedTotalUsedCharge_uAs = null;

                _powCorr.ActualPulseSequenceCounter = RegisterConverter.ByteArrayToValue<byte>(_currentGenesis.ReadRegister(Register.Irda.PulseSequence, null, 4));
                _powCorr.ActualPulseEvenDistribution = RegisterConverter.ByteArrayToValue<bool>(_currentGenesis.ReadRegister(Register.Metrologyasst.PulseEvenDistribution, null, 4));
                _powCorr.ActualPulseMode = RegisterConverter.ByteArrayToValue<byte>(_currentGenesis.ReadRegister(Register.Metrologyasst.PulseMode, null, 4));
                _powCorr.ActualRadioSystemState = RegisterConverter.ByteArrayToValue<byte>(_currentGenesis.ReadRegister(Register.Sensusradio.SystemState, null, 4));
                _powCorr.ActualTotalUsedSeconds_s = RegisterConverter.ByteArrayToValue<uint>(_currentGenesis.ReadRegister(Register.Powermon.BatteryExceededSeconds, null, 4));
                _powCorr.ActualTotalUsedCharge_uAs = RegisterConverter.ByteArrayToValue<ulong>(_currentGenesis.ReadRegister(Register.Powermon.BatteryDrainedLoad, 8, 4));
				
				_powCorr.BatteryQuantity = RegisterConverter.ByteArrayToValue<int>(_currentGenesis.ReadRegister(Register.Powermon.BatteryQuantity, null, 4));
                _powCorr.InitialBatteryLoad_mAh = RegisterConverter.ByteArrayToValue<uint>(_currentGenesis.ReadRegister(Register.Powermon.BatteryInitialLoad, null, 4));

                if (!wasLoggedOn) _currentGenesis.Logout();

                _powCorr.ActualDateTimeUtc = DateTime.UtcNow;

                // ActualPulseAdapterIsInstalled is not read from the meter, so it holds whatever
                // the caller set.
                _powCorr.PulseAdapterMarkedAsInstalled = _powCorr.ProductionPulseAdapterIsInstalled || _powCorr.ActualPulseAdapterIsInstalled;

                if (!_powCorr.PulseAdapterMarkedAsInstalled) return true;

                // A meter counter lower than the production one is taken as the whole
                // post-production time. Example: production 1000 s, actual 5000 s gives 4000 s;
                // production 6000 s, actual 5000 s gives 5000 s.
                if (_powCorr.ProductionTotalUsedSeconds_s > _powCorr.ActualTotalUsedSeconds_s)
                    _powCorr.PostProductionTotalUsedSeconds_s = _powCorr.ActualTotalUsedSeconds_s;
                else
                    _powCorr.PostProductionTotalUsedSeconds_s = _powCorr.ActualTotalUsedSeconds_s - _powCorr.ProductionTotalUsedSeconds_s;

                // A missing production charge is replaced by production seconds times a fixed
                // production current, overwriting the field on the shared object.
                if (_powCorr.ProductionTotalUsedCharge_uAs == 0)
                    _powCorr.ProductionTotalUsedCharge_uAs = (ulong)(_powCorr.ProductionTotalUsedSeconds_s * PowCorrConst.FixProductionCurrent_uA);


                // Either mode in 1–4 picks this branch even if the other is 5–6, and only the
                // actual even-distribution flag is consulted. With neither mode in 1–6,
                // PulseReportLength keeps its earlier value, but the overestimate below then stays
                // zero.
                if ((_powCorr.ActualPulseMode >= 1 && _powCorr.ActualPulseMode <= 4) ||
                    (_powCorr.ProductionPulseMode >= 1 && _powCorr.ProductionPulseMode <= 4))
                {
                    _powCorr.PulseReportLength = PowCorrConst.PulseReportLengthMode1To4Even0; // byte

                    if (_powCorr.ActualPulseEvenDistribution) _powCorr.PulseReportLength = PowCorrConst.PulseReportLengthMode1To4Even1; // byte
                }

                else if ((_powCorr.ActualPulseMode >= 5 && _powCorr.ActualPulseMode <= 6) ||
                         (_powCorr.ProductionPulseMode >= 5 && _powCorr.ProductionPulseMode <= 6))
                {
                    _powCorr.PulseReportLength = PowCorrConst.PulseReportLengthMode5To6Even0; // byte

                    if (_powCorr.ActualPulseEvenDistribution) _powCorr.PulseReportLength = PowCorrConst.PulseReportLengthMode5To6Even1; // byte
                }

                _powCorr.OverestimatedTotalUsedCharge_uAs = 0;

                if ((_powCorr.ActualPulseMode >= 1 && _powCorr.ActualPulseMode <= 6) ||
                    (_powCorr.ProductionPulseMode >= 1 && _powCorr.ProductionPulseMode <= 6))
                {
                    _powCorr.OverestimatedTotalUsedCharge_uAs = (ulong)(_powCorr.PulseReportLength * PowCorrConst.PulseReportLengthEstimate_uA * _powCorr.PostProductionTotalUsedSeconds_s);
                }

                // The actual radio state takes precedence over the production one; with neither
                // known, 0 is tested against the mask.
                byte radioState = 0;
                if (_powCorr.ActualRadioSystemState != null)
                {
                    radioState = (byte)_powCorr.ActualRadioSystemState;
                } else if (_powCorr.ProductionRadioSystemState != null)
                {
                    radioState = (byte)_powCorr.ProductionRadioSystemState;
                }

                // Any region other than NA or EMEA leaves both bounds at their earlier values. The
                // bounds scale with the meter's total seconds, not the post-production ones.
                if (_currentGenesis.Region == "NA")
                {
                    _powCorr.MinimumTotalUsedCharge_uAs = (ulong)(_powCorr.ActualTotalUsedSeconds_s * PowCorrConst.MinNaCurrent_uA);
                    _powCorr.FixedEstimateTotalUsedCharge_uAs = (ulong)(_powCorr.ActualTotalUsedSeconds_s * PowCorrConst.FixNaCurrent_uA);
                }
                else if (_currentGenesis.Region == "EMEA" && (radioState & PowCorrConst.AlrenoRadioSystemStateTfXModeMask) == PowCorrConst.AlrenoRadioSystemStateTfXModeMask)
                {
                    // Only when every mask bit is set are the TfX-mode currents used; otherwise
                    // the RF-mode branch below applies.
                    _powCorr.MinimumTotalUsedCharge_uAs = (ulong)(_powCorr.ActualTotalUsedSeconds_s * PowCorrConst.MinEmeaRadioTfxModeCurrent_uA);
                    _powCorr.FixedEstimateTotalUsedCharge_uAs = (ulong)(_powCorr.ActualTotalUsedSeconds_s * PowCorrConst.FixEmeaRadioTfxModeCurrent_uA);
                }
                else if (_currentGenesis.Region == "EMEA" && (radioState & PowCorrConst.AlrenoRadioSystemStateTfXModeMask) != PowCorrConst.AlrenoRadioSystemStateTfXModeMask)
                {
                    _powCorr.MinimumTotalUsedCharge_uAs = (ulong)(_powCorr.ActualTotalUsedSeconds_s * PowCorrConst.MinEmeaRadioRfModeCurrent_uA);
                    _powCorr.FixedEstimateTotalUsedCharge_uAs = (ulong)(_powCorr.ActualTotalUsedSeconds_s * PowCorrConst.FixEmeaRadioRfModeCurrent_uA);
                }

                // Floored at zero so the unsigned subtraction cannot wrap. Example: 10000 uAs read
                // with 3000 overestimated gives 7000; with 12000 overestimated it gives 0.
                if (_powCorr.OverestimatedTotalUsedCharge_uAs > _powCorr.ActualTotalUsedCharge_uAs)
                    _powCorr.CorrectedTotalUsedCharge_uAs = 0;
                else
                    _powCorr.CorrectedTotalUsedCharge_uAs = _powCorr.ActualTotalUsedCharge_uAs - _powCorr.OverestimatedTotalUsedCharge_uAs;
            }

            return reLoggedIn;
        }

        /// <summary>
        /// Returns true when nothing needs writing or the value was written and stored, false
        /// otherwise.
        /// </summary>
        public bool CorrectPowerConsumption()
        {
            if (_currentGenesis == null || _powCorr == null || _powCorr.CorrectedTotalUsedCharge_uAs == null) return false;

            // With a production adapter the estimate is only raised to the minimum; without one it
            // is replaced by the smaller of the meter reading and the fixed estimate, e.g. reading
            // 9000 with fixed 7000 gives 7000.
            if (_powCorr.ProductionPulseAdapterIsInstalled)
            {
                if (_powCorr.CorrectedTotalUsedCharge_uAs < _powCorr.MinimumTotalUsedCharge_uAs)
                    _powCorr.CorrectedTotalUsedCharge_uAs = _powCorr.MinimumTotalUsedCharge_uAs;
            }
            else
            {
                _powCorr.CorrectedTotalUsedCharge_uAs = _powCorr.ActualTotalUsedCharge_uAs > _powCorr.FixedEstimateTotalUsedCharge_uAs
                    ? _powCorr.FixedEstimateTotalUsedCharge_uAs
                    : _powCorr.ActualTotalUsedCharge_uAs;
            }

            // Skips the meter session entirely when the meter already holds the result.
            if (_powCorr.ActualTotalUsedCharge_uAs == _powCorr.CorrectedTotalUsedCharge_uAs) return true;

            var wasLoggedOn = _currentGenesis.IsLoggedOn;

            var written = _currentGenesis.ReLogin();

            if (written)
            {
                // The loop condition is checked after each failure, including via continue, so
                // nTries of 2 allows three attempts.
                var nTries = 2;
                do
                {
                    written = _currentGenesis.WriteRegister(Register.Powermon.BatteryDrainedLoad, RegisterConverter.ValueToByteArray(_powCorr.CorrectedTotalUsedCharge_uAs), true, false, 4);

                    if (!written) continue;

                    // Writing 1 requests a store; the attempt only counts once a read-back returns
                    // all zero bytes.
                    written = _currentGenesis.WriteRegister(Register.Powermon.StoreConfiguration, 1, true, false, 4);
                    if (written)
                    {
                        var registerContent = _currentGenesis.ReadRegister(Register.Powermon.StoreConfiguration, null, 4);
                        written = registerContent != null && registerContent.ToList().All(array => array == 0);
                    }

                } while (!written && nTries-- > 0);
            }

            // Runs even when ReLogin failed, unlike in the estimation method.
            if (!wasLoggedOn) _currentGenesis.Logout();

            return written;
        }
    }
}
