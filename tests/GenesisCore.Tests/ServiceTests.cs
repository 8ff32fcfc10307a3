/*
 * Runs RegisterRestorer downloads, PreadjustmentMeter preparation and progress pushes against a
 * FinalCheckService listening on a local port. The service is fed from JSON files in a temporary
 * folder. ServiceFixture builds that folder and starts the service once for the whole class. It
 * first stores the URL in the environment variable named by ServiceUrls, then builds the service
 * from ServiceUrls.GenesisFinalCheckServiceUrl(), so the service and the code under test use the
 * same address.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Jaltelio.Common.CommonCore.Configuration;
using Jaltelio.Common.CommonCore.Consts;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.GenesisCore;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.Registers;
using Jaltelio.Common.Logic.ProductionOrderCore;
using Newtonsoft.Json;
using StandIns;
using Xunit;

namespace GenesisCore.Tests
{
    /// <summary> The final-check service stand-in on a free port of this machine, with its data folder. </summary>
    public sealed class ServiceFixture : IDisposable
    {
        /// <summary>
        /// Stores programming parameters per PCB id and meter-size data under size 2. PCB5002 holds
        /// only a VakoIgnoredCsdDefault entry, and the download test expects it to fail.
        /// </summary>
        public ServiceFixture()
        {
            var dataFolder = Directory.CreateTempSubdirectory().FullName;
            Write(dataFolder, "ProgrammingParameters/PCB5001.json", new[]
            {
                new ProgrammingParameters("CUSTOMER_SerialNumber", Encoding.ASCII.GetBytes("SN42"), ProgrammingSource.CsdProgramming),
                new ProgrammingParameters("CUSTOMER_AlarmEnableMask", new byte[] { 0, 0, 0x12, 0x34 }, ProgrammingSource.CsdProgramming)
            });
            Write(dataFolder, "ProgrammingParameters/PCB5002.json", new[]
            {
                new ProgrammingParameters("CUSTOMER_AlarmEnableMask", new byte[] { 0, 0, 0, 1 }, ProgrammingSource.VakoIgnoredCsdDefault)
            });
            Write(dataFolder, "MetersizeProgrammingData/2.json", new Dictionary<string, uint>
            {
                { "GENESISFLOW_LowFlowThreshold", 12 }, { "GENESISFLOW_MaxValidToF", 70000 }
            });

            // Binding port 0 lets the operating system choose a free port. Its number is read and
            // the listener is stopped, so the service can bind that port itself.
            var freePort = new TcpListener(IPAddress.Loopback, 0);
            freePort.Start();
            var url = $"http://localhost:{((IPEndPoint)freePort.LocalEndpoint).Port}/";
            freePort.Stop();
            Environment.SetEnvironmentVariable(ServiceUrls.GenesisFinalCheckServiceVariable, url);
            Service = new FinalCheckService(ServiceUrls.GenesisFinalCheckServiceUrl(), dataFolder);
        }

        public FinalCheckService Service { get; }

        public void Dispose()
        {
            Service.Dispose();
        }

        /// <summary>
        /// Creates any missing subfolder before writing, because the file names include a
        /// subdirectory.
        /// </summary>
        private static void Write(string dataFolder, string file, object content)
        {
            var path = Path.Combine(dataFolder, file);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonConvert.SerializeObject(content));
        }
    }

    /// <summary>
    /// Through IClassFixture, one ServiceFixture is shared by all tests in this class. The service
    /// and its files therefore exist once, and PushedProgress collects the pushes from every test.
    /// </summary>
    public class ServiceTests : IClassFixture<ServiceFixture>
    {
        private readonly ServiceFixture _fixture;

        public ServiceTests(ServiceFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public void DownloadGivesTheRecoveryRegistersOfAKnownPcbId()
        {
            var registers = new List<RecoveryRegisterItem>();

            // Values come back sorted by name and byte-reversed: the stored 0,0,0x12,0x34 becomes
            // 0x34,0x12,0,0, while the ASCII serial number is unchanged.
            Assert.Equal(StatusReturn.Success, RegisterRestorer.DownloadProgrammingParametersFromDb("PCB5001", registers, out _, false));

            Assert.Equal(new[] { "CUSTOMER_AlarmEnableMask", "CUSTOMER_SerialNumber" }, registers.Select(r => r.RegisterIdent));
            Assert.Equal(new byte[] { 0x34, 0x12, 0, 0 }, registers[0].WriteValue);
            Assert.Equal("SN42", Encoding.ASCII.GetString(registers[1].WriteValue));
        }

        [Fact]
        public void DownloadFailsForAnUnknownPcbIdOrWithoutCsdSource()
        {
            var registers = new List<RecoveryRegisterItem>();

            Assert.Equal(StatusReturn.Failure, RegisterRestorer.DownloadProgrammingParametersFromDb("PCB9999", registers, out _, false));
            // The same list is reused for both calls, and only the second call's error message is
            // checked.
            Assert.Equal(StatusReturn.Failure, RegisterRestorer.DownloadProgrammingParametersFromDb("PCB5002", registers, out var errorMsg, false));
            Assert.Equal("Missing port in configuration file: {0}", errorMsg);
        }

        [Fact]
        public void PreparationLeavesDefaultsAndMeterSizeDataInTheMeter()
        {
            // PreadjustmentMeter is built straight from a PortConfig, so the test plugs the device
            // in itself and sets the password before calling Preparation.
            var device = TestMeter.PlugIn(out var port);
            using (var meter = new PreadjustmentMeter(1, port))
            {
                meter.Configuration.Password = TestMeter.Password;
                meter.Preparation();
            }

            // After Preparation, CalFactor3 is 15625, ZeroOffset2 is zeroed, LedMode is 6 and
            // MeterSize is 2. The last two registers hold the values from
            // MetersizeProgrammingData/2.json, which matches meter size 2.
            Assert.Equal(15625, RegisterConverter.ByteArrayToValue<int>(device.Get(Register.Genesisflow.CalFactor3)));
            Assert.Equal(new byte[2], device.Get(Register.Genesisflow.ZeroOffset2));
            Assert.Equal(new byte[] { 6 }, device.Get(Register.Genesisflow.LedMode));
            Assert.Equal(new byte[] { 2 }, device.Get(Register.Genesisflow.MeterSize));
            Assert.Equal(12, RegisterConverter.ByteArrayToValue<int>(device.Get("GENESISFLOW_LowFlowThreshold")));
            Assert.Equal(70000, RegisterConverter.ByteArrayToValue<int>(device.Get("GENESISFLOW_MaxValidToF")));
        }

        [Fact]
        public void ProgressReachesTheService()
        {
            // A PCB id of its own keeps this push distinguishable among the pushes other tests
            // make to the shared service.
            using (var meter = TestMeter.Open(out _, "PCB5003"))
            {
                Assert.Equal(StatusReturn.Success, meter.PushProgress("EOL done", "1.2"));
            }

            // Each pushed entry is a set of key-value pairs, matched here on PcbID, Progress and
            // Version together.
            Assert.Contains(_fixture.Service.PushedProgress, q => q["PcbID"] == "PCB5003" && q["Progress"] == "EOL done" && q["Version"] == "1.2");
        }
    }
}
