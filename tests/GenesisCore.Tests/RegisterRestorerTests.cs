/*
 * Exercises RegisterRestorer against a GenesisMeterDevice from start to finish. It covers
 * exporting and importing raw programming parameters as JSON files, filtering and sorting them
 * into RecoveryRegisterItems, and writing them during end-of-line programming. It also covers
 * reading the registers back, comparing them, and restoring changed values after a reboot.
 * Programming fills RecoveryRegisters. FinalReadRegisters then reads the meter, so
 * CompareRegisters can match both sides and list the mismatches in FailedComparisonRegisters.
 * After a login and a reboot, RestoreAndCompareRegistersAfterReboot writes the expected values
 * back. A cancelled token or an out-of-range value stops the chain with a failure.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Jaltelio.Common.CommonCore.Consts;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.GenesisCore;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.Registers;
using Jaltelio.Common.Logic.ProductionOrderCore;
using Jaltelio.Common.Utils.ProcessExec.EventArguments;
using Xunit;

namespace GenesisCore.Tests
{
    public class RegisterRestorerTests
    {
        /// <summary>
        /// One four-byte array serves as the expected mask for programming, export and read-back. A
        /// mismatch at any step therefore shows up as an inequality with this same array.
        /// </summary>
        private static readonly byte[] AlarmMask = { 0x78, 0x56, 0x34, 0x12 };

        /// <summary>
        /// The three registers are named both by plain strings and by Register constants, so
        /// RecoveryRegisterItem is used with either kind of identifier.
        /// </summary>
        private static List<RecoveryRegisterItem> Parameters()
        {
            return new List<RecoveryRegisterItem>
            {
                new RecoveryRegisterItem("CUSTOMER_AlarmEnableMask", AlarmMask, null),
                new RecoveryRegisterItem(Register.Customer.SerialNumber, Encoding.ASCII.GetBytes("SN42"), null),
                new RecoveryRegisterItem(Register.Genesisflow.CalFactor1, new byte[] { 0x42, 0x3E }, null)
            };
        }

        /// <summary>
        /// Programs the three parameters and asserts success, so the calling test starts from a
        /// meter whose recovery list is already filled.
        /// </summary>
        private static RegisterRestorer Programmed(GenesisMeter meter)
        {
            var restorer = new RegisterRestorer(meter);
            Assert.Equal(StatusReturn.Success, restorer.EolProgrammingRegisters(Parameters(), CancellationToken.None));
            return restorer;
        }

        [Fact]
        public void ExportedParametersAreImportedByRegionAndMeterSize()
        {
            // A fresh temporary folder for each run keeps files from other runs out of the import.
            var folder = Directory.CreateTempSubdirectory().FullName;
            var emea = new List<ProgrammingParameters> { new ProgrammingParameters("CUSTOMER_AlarmEnableMask", AlarmMask, ProgrammingSource.CsdProgramming) };
            var na = new List<ProgrammingParameters> { new ProgrammingParameters("CUSTOMER_OrderNumber", new byte[] { 1 }, ProgrammingSource.VakoIgnoredCsdDefault) };
            // The file names carry region and meter size. The import below asks for EMEA and DN50,
            // and it must return only the EMEA entry, not the NA file written beside it.
            Assert.True(RegisterRestorer.ExportRawProgrammingParametersToFile(folder, "EMEA_DN50_RawParams.json", emea));
            Assert.True(RegisterRestorer.ExportRawProgrammingParametersToFile(folder, "NA_DN50_RawParams.json", na));

            var imported = new List<ProgrammingParameters>();
            Assert.True(RegisterRestorer.ImportRawProgrammingParametersFromFile(folder, "EMEA", "DN50", imported));

            var parameter = Assert.Single(imported);
            Assert.Equal("CUSTOMER_AlarmEnableMask", parameter.RegisterName);
            Assert.Equal(AlarmMask, parameter.RegisterValue);
            Assert.Equal(ProgrammingSource.CsdProgramming, parameter.Source);
        }

        [Fact]
        public void FilterAndSortReversesReplacesVakoDefaultsAndLeavesOutTheBlacklist()
        {
            // Two entries share CUSTOMER_AlarmEnableMask but have different sources. The result
            // holds one entry with the CsdProgramming bytes 0,0,0,2, so the
            // VakoProgrammedCsdDefault value is replaced.
            var raw = new List<ProgrammingParameters>
            {
                new ProgrammingParameters("SENSUSRADIO_SystemState", new byte[] { 1, 2 }, ProgrammingSource.CsdProgramming),
                new ProgrammingParameters("CUSTOMER_SerialNumber", Encoding.ASCII.GetBytes("AB"), ProgrammingSource.CsdProgramming),
                new ProgrammingParameters("CUSTOMER_AlarmEnableMask", new byte[] { 0, 0, 0, 1 }, ProgrammingSource.VakoProgrammedCsdDefault),
                new ProgrammingParameters("CUSTOMER_AlarmEnableMask", new byte[] { 0, 0, 0, 2 }, ProgrammingSource.CsdProgramming)
            };
            var registers = new List<RecoveryRegisterItem>();
            var fieldUpdate = new List<RecoveryRegisterItem>();

            // The last argument selects field-update mode. SENSUSRADIO_SystemState is left out
            // only when it is true.
            Assert.Equal(StatusReturn.Success, RegisterRestorer.RawProgrammingParametersFilterAndSort(raw, registers, out _, false));
            Assert.Equal(StatusReturn.Success, RegisterRestorer.RawProgrammingParametersFilterAndSort(raw, fieldUpdate, out _, true));

            // The output is ordered by register name, and numeric values are byte-reversed:
            // {0,0,0,2} becomes {2,0,0,0} and {1,2} becomes {2,1}. The ASCII serial number keeps
            // its byte order.
            Assert.Equal(new[] { "CUSTOMER_AlarmEnableMask", "CUSTOMER_SerialNumber", "SENSUSRADIO_SystemState" }, registers.Select(r => r.RegisterIdent));
            Assert.Equal(new byte[] { 2, 0, 0, 0 }, registers[0].WriteValue);
            Assert.Equal(Encoding.ASCII.GetBytes("AB"), registers[1].WriteValue);
            Assert.Equal(new byte[] { 2, 1 }, registers[2].WriteValue);
            Assert.DoesNotContain(fieldUpdate, r => r.RegisterIdent == "SENSUSRADIO_SystemState");
        }

        [Fact]
        public void ProgrammedMeterReadsBackAndComparesEqual()
        {
            using (var meter = TestMeter.Open(out var device))
            {
                var restorer = Programmed(meter);

                Assert.True(restorer.FinalReadRegisters(CancellationToken.None));
                Assert.True(restorer.CompareRegisters(restorer.RecoveryRegisters, CancellationToken.None));
                // Programming also leaves GENESISFLOW_SealDisplay at 1, SENSUSRADIO_SystemState at
                // 0xFF and NFC_EraseRMA at 1, although none of these is in the parameter list.
                Assert.Equal(AlarmMask, device.Get("CUSTOMER_AlarmEnableMask"));
                Assert.Equal("SN42", RegisterConverter.ByteArrayToValue<string>(device.Get(Register.Customer.SerialNumber)));
                Assert.Equal(new byte[] { 1 }, device.Get("GENESISFLOW_SealDisplay"));
                Assert.Equal(new byte[] { 0xFF }, device.Get(Register.Sensusradio.SystemState));
                Assert.Equal(new byte[] { 1 }, device.Get("NFC_EraseRMA"));
            }
        }

        [Fact]
        public void ChangedAlarmMaskFailsTheCompareAndIsRestoredAfterReboot()
        {
            using (var meter = TestMeter.Open(out var device))
            {
                var restorer = Programmed(meter);
                // Both values are changed directly on the device after programming. The read-back
                // therefore differs from RecoveryRegisters in exactly these two registers, and
                // they are listed in parameter order.
                device.Set("CUSTOMER_AlarmEnableMask", new byte[] { 1, 0, 0, 0 });
                device.Set(Register.Genesisflow.CalFactor1, new byte[] { 0x46, 0x3E });

                restorer.FinalReadRegisters(CancellationToken.None);
                Assert.False(restorer.CompareRegisters(restorer.RecoveryRegisters, CancellationToken.None));
                Assert.Equal(new[] { "CUSTOMER_AlarmEnableMask", Register.Genesisflow.CalFactor1 }, restorer.FailedComparisonRegisters.Select(r => r.RegisterIdent));

                // The restore runs only after a login and a reboot, and only the alarm mask is
                // checked afterwards.
                meter.Login();
                meter.RebootGenesis();
                Assert.True(restorer.RestoreAndCompareRegistersAfterReboot(CancellationToken.None));
                Assert.Equal(AlarmMask, device.Get("CUSTOMER_AlarmEnableMask"));
            }
        }

        [Fact]
        public void CancelledProgrammingReadAndCompareAreNoSuccess()
        {
            // A token created already cancelled makes every call that takes it see cancellation at
            // once.
            var cancelled = new CancellationToken(true);
            using (var meter = TestMeter.Open(out var device))
            {
                var restorer = new RegisterRestorer(meter);

                Assert.Equal(StatusReturn.Failure, restorer.EolProgrammingRegisters(Parameters(), cancelled));
                // Cancelled programming writes nothing, so the register reads back empty.
                Assert.Empty(device.Get("CUSTOMER_AlarmEnableMask"));
                Assert.False(restorer.ReadRegisters(cancelled));
            }

            // A second meter is programmed and read without cancellation. This shows that
            // comparing with a cancelled token still fails even when the earlier steps succeeded.
            using (var meter = TestMeter.Open(out _))
            {
                var restorer = Programmed(meter);

                Assert.True(restorer.FinalReadRegisters(CancellationToken.None));
                Assert.False(restorer.CompareRegisters(restorer.RecoveryRegisters, cancelled));
            }
        }

        [Fact]
        public void ValueOutOfRangeStopsProgramming()
        {
            using (var meter = TestMeter.Open(out var device))
            {
                var restorer = new RegisterRestorer(meter);
                // The value 9 for LedMode makes programming fail before anything is written. That
                // includes NFC_EraseRMA, which a successful run sets to 1.
                var registers = new List<RecoveryRegisterItem> { new RecoveryRegisterItem(Register.Genesisflow.LedMode, new byte[] { 9 }, null) };

                Assert.Equal(StatusReturn.Failure, restorer.EolProgrammingRegisters(registers, CancellationToken.None));
                Assert.Empty(device.Get(Register.Genesisflow.LedMode));
                Assert.Empty(device.Get("NFC_EraseRMA"));
            }
        }

        [Fact]
        public void ReadRegistersReadsEveryReadableRegister()
        {
            using (var meter = TestMeter.Open(out _))
            {
                var restorer = new RegisterRestorer(meter);
                var events = new List<ProcessExecEventArgs>();
                // Collects every progress event, so the per-register reads can be picked out
                // afterwards by their message prefix.
                restorer.OnProcessUpdate += (sender, e) => events.Add(e);

                Assert.True(restorer.ReadRegisters(CancellationToken.None));

                // Only events whose message starts with the read prefix count as reads.
                // SYSTEM_PcbId shows the PCB0001 set by TestMeter, SYSTEM_TriggerReboot never
                // appears among them, and the last read reports progress 100.
                var reads = events.Where(e => e.Message.StartsWith("Read register {0}: ")).ToList();
                Assert.Contains(reads, e => e.Message.Contains("SYSTEM_PcbId = PCB0001"));
                Assert.DoesNotContain(reads, e => e.Message.Contains("SYSTEM_TriggerReboot"));
                Assert.Equal(100d, reads.Last().Progress);
            }
        }
    }
}
