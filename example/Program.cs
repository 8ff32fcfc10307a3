/*
 * Runs one end-of-line station pass on a single meter. It finds the meter's port by scanning,
 * opens a GenesisMeter on that port, downloads the programming parameters for the meter's PCB id,
 * writes them, reads them back and compares them. Each stage that fails prints its reason through
 * Fail and ends with exit code 1, and a full pass returns 0. The scanner and the restorer send
 * their progress events to the same console printer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Jaltelio.Common.CommonCore.Configuration;
using Jaltelio.Common.CommonCore.Consts;
using Jaltelio.Common.Hardware.Interfaces.Ports.PortCore;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.GenesisCore;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.Registers;
using Jaltelio.Common.Utils.ProcessExec.EventArguments;
using StandIns;

// A station's end-of-line run on one meter. The hosts' part comes first: the meter stand-in is
// plugged in at a port and the final-check service stand-in answers on the configured URL.
const string password = "station";
const string portName = "COM7";
var device = new GenesisMeterDevice(Path.Combine(AppContext.BaseDirectory, "GenesisConfigDefaults.json"), password);
device.Set(Register.System.PcbId, Encoding.ASCII.GetBytes("PCB0815"));
device.Set(Register.System.FwVersion, BitConverter.GetBytes(0x1300));
device.PlugIn(portName);
using var service = new FinalCheckService(ServiceUrls.GenesisFinalCheckServiceUrl(), Path.Combine(AppContext.BaseDirectory, "ServiceData"));

// Progress is nullable: a missing value prints as 0, right-aligned in five characters with no
// decimals.
EventHandler<ProcessExecEventArgs> print = (sender, e) => Console.WriteLine($"  {e.Progress ?? 0,5:0}% {e.Message}");

Console.WriteLine("Scanning for the meter");
var slotFile = Path.Combine(Directory.CreateTempSubdirectory().FullName, "slots.json");
File.WriteAllText(slotFile, $"[{{\"Slot\":1,\"Request\":{{\"PortName\":\"{portName}\",\"Type\":\"Optical\"}}}}]");
using var scanner = new MeterPortScanner("Optical");
scanner.OnProcessUpdate += print;
if (!scanner.ScanAllSerialPorts(1, slotFile))
{
    return Fail("no meter found");
}

// Passing true opens the port during construction and marks which registers the installed
// applications provide. The constructor throws if GenesisConfigDefaults.json is missing beside the
// assembly or if the port cannot be opened.
using var meter = new GenesisMeter(1, new PortConfig { PortName = scanner.AutoDetectedPortName, Type = "Optical" }, true);
// The constructor does not log in; Login later sends whatever Configuration.Password holds at that
// moment.
meter.Configuration.Password = password;
Console.WriteLine($"Meter at {scanner.AutoDetectedPortName}: PCB id {meter.PcbId}, FW {meter.FwVersion}, region {meter.Region}, meter size {meter.MeterSize}");

var parameters = new List<RecoveryRegisterItem>();
if (RegisterRestorer.DownloadProgrammingParametersFromDb(meter.PcbId, parameters, out var errorMsg, false) != StatusReturn.Success)
{
    return Fail("download failed " + errorMsg);
}

Console.WriteLine($"Downloaded {parameters.Count} programming parameters");
var restorer = new RegisterRestorer(meter);
restorer.OnProcessUpdate += print;
// Programming, read-back and compare run in this order, and each one ends the run at its first
// failure.
if (restorer.EolProgrammingRegisters(parameters, CancellationToken.None) != StatusReturn.Success)
{
    return Fail("programming failed");
}

if (!restorer.FinalReadRegisters(CancellationToken.None))
{
    return Fail("read-back failed");
}

if (!restorer.CompareRegisters(restorer.RecoveryRegisters, CancellationToken.None))
{
    return Fail("compare failed");
}

Console.WriteLine($"Meter {meter.PcbId} programmed, read back and compared: OK (meter size now {meter.MeterSize})");
return 0;

static int Fail(string message)
{
    Console.WriteLine("FAILED: " + message);
    return 1;
}
