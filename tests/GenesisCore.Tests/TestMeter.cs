/*
 * Gives each test a GenesisMeterDevice loaded from the defaults file next to the test binaries and
 * plugged in under a unique port name. It also opens a GenesisMeter on that port with the same
 * password.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using Jaltelio.Common.Hardware.Interfaces.Ports.PortCore;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.GenesisCore;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.Registers;
using StandIns;

namespace GenesisCore.Tests
{
    /// <summary> Plugs meter stand-ins in at ports of their own and opens GenesisMeters on them. </summary>
    internal static class TestMeter
    {
        public const string Password = "station";

        public static readonly string ConfigFilePath = Path.Combine(AppContext.BaseDirectory, "GenesisConfigDefaults.json");

        /// <summary>
        /// Raised through Interlocked, so tests running in parallel never share a port name: TEST1,
        /// TEST2, and so on.
        /// </summary>
        private static int _ports;

        public static GenesisMeterDevice PlugIn(out PortConfig port, string pcbId = "PCB0001")
        {
            var device = new GenesisMeterDevice(ConfigFilePath, Password);
            // The PCB id defaults to PCB0001, which the read-back tests expect to see.
            device.Set(Register.System.PcbId, Encoding.ASCII.GetBytes(pcbId));
            port = new PortConfig { PortName = "TEST" + Interlocked.Increment(ref _ports), Type = "Optical" };
            device.PlugIn(port.PortName);
            return device;
        }

        public static GenesisMeter Open(out GenesisMeterDevice device, string pcbId = "PCB0001")
        {
            device = PlugIn(out var port, pcbId);
            // The meter takes the same PortConfig the device was plugged in under, and the
            // password is set to match the device's.
            var meter = new GenesisMeter(1, port, true);
            meter.Configuration.Password = Password;
            return meter;
        }
    }
}
