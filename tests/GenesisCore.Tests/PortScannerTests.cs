/*
 * Runs MeterPortScanner on slot 1 with a slot file that names one port. One case has a simulated
 * meter plugged in at that port and one has none. The tests check the detected port, the progress
 * events, what the slot file holds afterwards and that the scanner leaves the device disconnected.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Jaltelio.Common.Hardware.Interfaces.Ports.PortCore;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.GenesisCore;
using Jaltelio.Common.Utils.ProcessExec.EventArguments;
using Newtonsoft.Json;
using Xunit;

namespace GenesisCore.Tests
{
    public class PortScannerTests
    {
        private static bool Scan(string portName, List<ProcessExecEventArgs> events, out MeterPortScanner scanner, out string slotFile)
        {
            // Each scan writes its own temporary slot file, holding the single slot entry
            // serialised with Json.NET.
            slotFile = Path.GetTempFileName();
            File.WriteAllText(slotFile, JsonConvert.SerializeObject(new[]
            {
                new SlotConfig { Slot = 1, Request = new PortConfig { PortName = portName, Type = "Optical" } }
            }));
            scanner = new MeterPortScanner("Optical");
            scanner.OnProcessUpdate += (sender, e) => events.Add(e);
            return scanner.ScanAllSerialPorts(1, slotFile);
        }

        [Fact]
        public void MeterAtTheStoredPortIsFound()
        {
            var device = TestMeter.PlugIn(out var port);
            var events = new List<ProcessExecEventArgs>();

            Assert.True(Scan(port.PortName, events, out var scanner, out var slotFile));

            Assert.Equal(port.PortName, scanner.AutoDetectedPortName);
            // The last progress report reaches 100 percent on success.
            Assert.Equal(100d, events.Max(e => e.Progress));
            // After the scan the scanner no longer holds the meter's port.
            Assert.False(device.IsConnected);
            var stored = JsonConvert.DeserializeObject<SlotConfig[]>(File.ReadAllText(slotFile));
            Assert.Single(stored, s => s.Slot == 1 && s.Request.PortName == port.PortName);
        }

        [Fact]
        public void StoredPortWithoutMeterFailsToOpen()
        {
            var events = new List<ProcessExecEventArgs>();

            Assert.False(Scan("NOMETER", events, out var scanner, out _));

            // When the scan fails, no port is detected.
            Assert.Null(scanner.AutoDetectedPortName);
            // The event message is matched exactly as the scanner reports it, with the port name
            // in front.
            Assert.Contains(events, e => e.Message == "NOMETER: Failed to open the port {0}");
        }
    }
}
