/*
 * Checks GenesisConfigurationReader against the shipped GenesisConfigDefaults.json and against
 * small inline JSON documents. It also tests CalibFactor scaling and the description form that
 * MeterSize takes in JSON. The inline cases pin which exception each kind of bad input gives: an
 * ApplicationException for unparsable JSON, a KeyNotFoundException for an optical interface whose
 * Builds lack na, and a plain Exception whose message names an unknown register type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.GenesisCore;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.GenesisCore.Consts;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.Registers;
using Newtonsoft.Json;
using Xunit;

namespace GenesisCore.Tests
{
    public class ConfigurationTests
    {
        [Fact]
        public void ShippedConfigurationGivesApplicationsRegistersAndInterface()
        {
            var reader = new GenesisConfigurationReader(TestMeter.ConfigFilePath);

            Assert.Equal(10, reader.ConfigApplicationDefinitions.Count);
            // 0x1300 is the version in the same number form that BuildFwVersionStringFromDec turns
            // into "13.00".
            Assert.Contains(reader.ConfigApplicationDefinitions, a => a.AppName == "GENESISFLOW" && a.AppId == 3 && a.AppVersion == 0x1300);
            var calFactor = reader.ConfigRegistersDefinitions.Cast<RegisterDefinition>().Single(r => r.GetIdent() == Register.Genesisflow.CalFactor1);
            Assert.Equal(typeof(ushort), calFactor.DataType);
            Assert.Equal(2, calFactor.DataSize);
            Assert.Equal(15625, calFactor.Default);
            Assert.True(calFactor.RestoreCapability.CheckRestoreCapability());
            Assert.Equal("1.05", reader.InterfaceInfo.InterfaceVersion);
            // These are the strings that GenesisMeter.InterfaceSupportsFwVersion compares the
            // meter's formatted version with.
            Assert.Equal(new[] { "13.00", "20.06" }, reader.InterfaceInfo.SupportedFwVersions);
        }

        [Fact]
        public void InvalidJsonThrows()
        {
            var reader = new GenesisConfigurationReader();

            Assert.Throws<ApplicationException>(() => reader.BuildRegisterList("{ not json"));
        }

        [Fact]
        public void OpticalInterfaceWithoutNaBuildsThrows()
        {
            var reader = new GenesisConfigurationReader();

            // Builds here has only an emea entry.
            Assert.Throws<KeyNotFoundException>(() => reader.BuildRegisterList(
                "{\"OPTICALINTERFACE\": {\"Id\": 0, \"Version\": {\"Last\": 261}, \"Builds\": {\"emea\": [{\"FW\": \"13.00\"}]}}}"));
        }

        [Fact]
        public void UnknownRegisterTypeThrows()
        {
            var reader = new GenesisConfigurationReader();

            var error = Assert.Throws<Exception>(() => reader.BuildRegisterList(
                "{\"SYSTEM\": {\"Id\": 1, \"Version\": {\"Last\": 1}, \"Registers\": {\"X\": {\"Id\": 1, \"Details\": [{\"Type\": \"float\"}]}}}}"));
            Assert.Contains("float", error.Message);
        }

        [Fact]
        public void CalibrationFactorScalesTheRawValue()
        {
            var calibFactor = new CalibFactor(1, Register.Genesisflow.CalFactor1);
            calibFactor.BuildMeterCalibFactor(1.02);

            // 1.02 times the default of 15625 is 15937.5. The test expects a raw value of 15938
            // and a relative factor of 1.02003, which is 15938 / 15625 to five places.
            Assert.Equal(15938, calibFactor.GetMeterRawCalibFactor());
            Assert.Equal(1.02003, calibFactor.GetRelativeCalibFactor(), 5);
            var error = Assert.Throws<Exception>(() => calibFactor.BuildMeterCalibFactor(5));
            Assert.Equal("Unable to set calibration factor", error.Message);
        }

        [Fact]
        public void MeterSizeTravelsAsItsDescription()
        {
            var json = JsonConvert.SerializeObject(MeterSize.US1_5);

            Assert.Equal("\"5/8\"", json);
            // The JSON string holds the description, and deserialising it gives back the same
            // member.
            Assert.Equal(MeterSize.US1_5, JsonConvert.DeserializeObject<MeterSize>(json));
        }
    }
}
