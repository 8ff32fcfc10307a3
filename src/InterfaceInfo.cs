/*
 * Holds an interface version and the firmware version strings supported alongside it.
 */
using System.Collections.Generic;

namespace Jaltelio.Common.Hardware.WaterMeter.Genesis.GenesisCore
{
    public class InterfaceInfo
    {
        public string InterfaceVersion { get; set; }
        public List<string> SupportedFwVersions { get; set; }
    }
}
