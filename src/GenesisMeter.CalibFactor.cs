/*
 * Holds one channel's calibration factor as a raw unsigned 16-bit value, together with the channel
 * number and the name of the register that stores it. It converts between that raw value and a
 * factor relative to the fixed default of 15625.
 */
using System;

namespace Jaltelio.Common.Hardware.WaterMeter.Genesis.GenesisCore
{
    public class CalibFactor
    {
        #region Variables

        // Just keep all flow channels on the given default.
        private ushort _meterRawCalibFactor = 15625;

        public bool IsCalculated;

        #endregion

        #region Constructor

        public CalibFactor(int channel, string registerToStoreCalibFactor)
        {
            Channel = channel;
            RegisterToStoreCalibFactor = registerToStoreCalibFactor;
            IsCalculated = false;
        }

        #endregion

        #region Public Functions

        public int Channel { get; }

        public string RegisterToStoreCalibFactor { get; }

        public void BuildMeterCalibFactor(double relativeCalibFactor)
        {
            try
            {
                // Scales the current raw value, not the default, so repeated calls compound.
                // Example: 15625 × 1.02 = 15937.5, which rounds to even as 15938. A product above
                // 65535 or below 0 makes ToUInt16 throw; the wrapped exception is raised and
                // _meterRawCalibFactor stays unchanged.
                var multipliedData = Math.Round(relativeCalibFactor * GetMeterRawCalibFactor(), 0);
                _meterRawCalibFactor = Convert.ToUInt16(multipliedData);
            }
            catch (Exception ex)
            {
                throw new Exception("Unable to set calibration factor", ex);
            }
        }

        public double GetRelativeCalibFactor()
        {
            // Example: a raw value of 15938 divided by 15625 gives about 1.0200, which undoes
            // BuildMeterCalibFactor up to rounding.
            double result = GetMeterRawCalibFactor();

            // In case of calib factor devide by default value
            var calibFactorRawMeterDefault = GetMeterRawCalibFactorDefault();
            if (calibFactorRawMeterDefault != 0)
            {
                result /= calibFactorRawMeterDefault;
            }
            else
            {
                throw new ApplicationException("Default calibration factor row value is 0");
            }

            return result;
        }

        public ushort GetMeterRawCalibFactorDefault()
        {
            return 15625;
        }

        public void SetMeterRawCalibFactor(ushort meterRawCalibFactor)
        {
            _meterRawCalibFactor = meterRawCalibFactor;
        }

        public ushort GetMeterRawCalibFactor()
        {
            return _meterRawCalibFactor;
        }

        #endregion
    }
}
