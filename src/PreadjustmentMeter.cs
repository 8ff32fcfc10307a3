/*
 * A Genesis meter prepared for preadjustment. Preparation logs in, resets the three calibration
 * factors to 15625 and the zero offsets to 0, and selects the LED mode for flow-test and
 * calibration data. It then writes the meter size and finally every register name and value pair
 * that the final-check service returns for that size.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Jaltelio.Common.CommonCore.Configuration;
using Jaltelio.Common.Hardware.Interfaces.Ports.PortCore;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.GenesisCore.Consts;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.Registers;
using Jaltelio.Common.Logic.SoftwareAccessHelper;

namespace Jaltelio.Common.Hardware.WaterMeter.Genesis.GenesisCore
{
    public class PreadjustmentMeter : GenesisMeter
    {
        #region Settings

        private settings mySettings = new settings();

        public class settings
        {

            /// <summary>
            /// Defaults to 2; Preparation uses it for both the MeterSize register and the service
            /// query.
            /// </summary>
            public int Metersize { get; set; } = 2;

        }
        #endregion

        #region Constructor

        public PreadjustmentMeter(int slot, PortConfig port) : base(slot, port, true)
        {
        }

        #endregion

        #region public functions

        public void Preparation()
        {
            Login();
            WriteRegister<int>(Register.Genesisflow.CalFactor1, 15625);
            WriteRegister<int>(Register.Genesisflow.CalFactor2, 15625);
            WriteRegister<int>(Register.Genesisflow.CalFactor3, 15625);
            WriteRegister<int>(Register.Genesisflow.ZeroOffset1, 0);
            WriteRegister<int>(Register.Genesisflow.ZeroOffset2, 0);
            WriteRegister<int>(Register.Genesisflow.ZeroOffset3, 0);
            WriteRegister<int>(Register.Genesisflow.LedMode, (int)LedMode.FlowTestAndCalibData);
            WriteRegister<int>(Register.Genesisflow.MeterSize, mySettings.Metersize);
            var url = $"{ServiceUrls.GenesisFinalCheckServiceUrl()}GetMetersizeProgrammingData?MeterSize={mySettings.Metersize}";

            var response = LocalWebRequest.GetRequest(url);

            // The response must be a JSON object mapping register names to unsigned values; each
            // pair is written by name, after the fixed writes above.
            var programmingData = JsonConvert.DeserializeObject<Dictionary<string, uint>>(response);

            foreach (var entry in programmingData)
            {
                WriteRegister(entry.Key, entry.Value);
            }
        }

        public void RunAmp()
        {
            int i = 0;
            while (i < 35) {
                i++;
	        }
        }

        #endregion
    }
}
