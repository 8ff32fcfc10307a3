/*
 * Drives GenesisMeter against a simulated device from TestMeter.Open. Each test sets register
 * bytes on the device side and checks both what the meter reports and what reached the device. The
 * cases cover the identity reads, the unlock gate on essential properties, a write with read-back,
 * refusal after a wrong password, the min/max check, the logoff after a reboot, and the order of
 * the checks in CheckRegionSizeLutCrc.
 */
using System;
using Jaltelio.Common.CommonCore.Consts;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.GenesisCore.Consts;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.Registers;
using Xunit;

namespace GenesisCore.Tests
{
    public class GenesisMeterTests
    {
        [Fact]
        public void MeterReportsItsIdentity()
        {
            using (var meter = TestMeter.Open(out var device, "PCB4711"))
            {
                // BitConverter gives four bytes for 0x1300; read as a uint this formats as
                // "13.00", which is among the shipped supported versions.
                device.Set(Register.System.FwVersion, BitConverter.GetBytes(0x1300));
                // Byte 1 maps to "NA" in the Region property.
                device.Set(Register.System.Region, new byte[] { 1 });

                Assert.Equal("PCB4711", meter.GetPcbId());
                Assert.Equal("13.00", meter.FwVersion);
                Assert.True(meter.InterfaceSupportsFwVersion);
                Assert.Equal("NA", meter.Region);
            }
        }

        [Fact]
        public void MeterSizeIsSetAndReadBackOnlyWhenUnlocked()
        {
            using (var meter = TestMeter.Open(out _))
            {
                Assert.True(meter.Login());

                // While locked, SetMeterSize returns false and the MeterLength setter throws.
                Assert.False(meter.SetMeterSize(MeterSize.US2));
                Assert.Throws<ApplicationException>(() => meter.MeterLength = "190");

                meter.EnablePropertyChangeAbility(true);
                // Passing a string takes the Enum.Parse path, and the getter returns the member
                // name again.
                Assert.True(meter.SetMeterSize("US2"));
                Assert.Equal("US2", meter.MeterSize);
            }
        }

        [Fact]
        public void RegisterIsWrittenAndReadBack()
        {
            using (var meter = TestMeter.Open(out var device))
            {
                meter.Login();

                Assert.True(meter.WriteRegister("CUSTOMER_AlarmEnableMask", 0x1234u, checkRegister: true));
                // The meter's read, with the write's own read-back check, and the device store all
                // hold the same four bytes.
                Assert.Equal(new byte[] { 0x34, 0x12, 0, 0 }, meter.ReadRegister("CUSTOMER_AlarmEnableMask"));
                Assert.Equal(new byte[] { 0x34, 0x12, 0, 0 }, device.Get("CUSTOMER_AlarmEnableMask"));
            }
        }

        [Fact]
        public void WritesAreRefusedAfterAWrongPassword()
        {
            using (var meter = TestMeter.Open(out var device))
            {
                meter.Configuration.Password = "wrong";

                Assert.False(meter.Login());
                // The test expects the write to be refused after the failed login, and the device
                // register to stay empty.
                Assert.False(meter.WriteRegister("CUSTOMER_AlarmEnableMask", 1u));
                Assert.Empty(device.Get("CUSTOMER_AlarmEnableMask"));
            }
        }

        [Fact]
        public void ValueOutsideTheRegisterRangeIsNotSent()
        {
            using (var meter = TestMeter.Open(out var device))
            {
                meter.Login();

                // The test expects 9 to fail the LedMode range check, so nothing is sent and the
                // device register stays empty.
                Assert.False(meter.WriteRegister(Register.Genesisflow.LedMode, 9));
                Assert.Empty(device.Get(Register.Genesisflow.LedMode));
            }
        }

        [Fact]
        public void MeterIsLoggedOffAfterReboot()
        {
            using (var meter = TestMeter.Open(out var device))
            {
                meter.Login();

                Assert.Equal(StatusReturn.Success, meter.RebootGenesis());
                Assert.False(meter.IsLoggedOn);
                Assert.False(device.IsLoggedOn);
                // Both sides end up logged off, and the device has counted one reboot.
                Assert.Equal(1, RegisterConverter.ByteArrayToValue<int>(device.Get(Register.Customer.RebootCount)));
            }
        }

        [Fact]
        public void RegionSizeAndLutCrcAreCheckedInTurn()
        {
            using (var meter = TestMeter.Open(out var device))
            {
                device.Set(Register.Genesisflow.MeterSize, new byte[] { (byte)MeterSize.DN50 });
                device.Set(Register.Genesisflow.LookupFileCrc, new byte[] { 0x78, 0x56, 0x34, 0x12 });
                meter.CheckRegionSizeLutCrc();

                // The values are broken in reverse check order: the CRC first, then the size, then
                // the region. Each exception therefore shows that the checks before the broken one
                // still pass.
                device.Set(Register.Genesisflow.LookupFileCrc, new byte[4]);
                Assert.Contains("LUT CRC", Assert.Throws<ApplicationException>(meter.CheckRegionSizeLutCrc).Message);
                device.Set(Register.Genesisflow.MeterSize, new byte[] { (byte)MeterSize.DNMAX });
                Assert.Contains("meter size", Assert.Throws<ApplicationException>(meter.CheckRegionSizeLutCrc).Message);
                device.Set(Register.System.Region, new byte[] { 2 });
                Assert.Contains("region", Assert.Throws<ApplicationException>(meter.CheckRegionSizeLutCrc).Message);
            }
        }
    }
}
