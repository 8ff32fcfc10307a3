/*
 * Finds the serial port a Genesis meter is attached to for a given slot. ScanAllSerialPorts lists
 * the system's ports and adds at most one port stored for the slot in a JSON port-config file. It
 * then tries each port by creating a GenesisMeter on it and asking for its PCB id. The first port
 * that answers is recorded in AutoDetectedPortName and, if new, saved back to the file. Progress
 * and per-port outcomes go out through OnProcessUpdate, and StopPortScan lets a caller end the
 * scan between ports.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using Newtonsoft.Json;
using Jaltelio.Common.CommonCore.Consts;
using Jaltelio.Common.Hardware.Interfaces.Ports.PortCore;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.Applications;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.GenesisCore.Properties;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.Registers;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.Registers.Json;
using Jaltelio.Common.Hardware.WaterMeter.WaterMeterCore;
using Jaltelio.Common.Hardware.WaterMeter.WaterMeterRegisters;
using Jaltelio.Common.Utils.ProcessExec;
using Jaltelio.Common.Utils.ProcessExec.EventArguments;

namespace Jaltelio.Common.Hardware.WaterMeter.Genesis.GenesisCore
{
    public class MeterPortScanner : IProcessState, IDisposable
    {
        #region Variables

        private GenesisMeter _currentGenesis;
        private MeterBatch _meterBatch;
        private readonly string _portType;

        #endregion

        #region public delegates

        public event EventHandler<ProcessExecEventArgs> OnProcessUpdate;

        #endregion

        #region Constructor

        /// <summary>
        /// IProcessState for thread handling
        /// </summary>
        public string GetPortScanState()
        {
            // Gives the scan label with the current count, e.g. "3/5" while the third of five
            // ports is tried.
            return string.Format("{0} {1}/{2}", Resources.StrScanPort, ActualPortCtr,
                NumberOfPorts);
        }

        public string AutoDetectedPortName;
        public bool StopPortScan = false;
        public int NumberOfPorts;
        public int ActualPortCtr;

        public MeterPortScanner(string portType)
        {
            _portType = portType;
        }

        /// <summary>
        /// Disposes the batch left from the last scan, if there is one.
        /// </summary>
        public void Dispose()
        {
            _meterBatch?.Dispose();
        }

        /// <summary>
        /// Returns true only when some port gave a non-empty PCB id. A null or missing config path
        /// skips the stored port and writes nothing; an existing file that cannot be parsed as JSON
        /// throws out of this method.
        /// </summary>
        public bool ScanAllSerialPorts(int slot, string portConfigFilePathName)
        {
            // setup for communication
            var serialPort = new SerialPort();
            var listPortNames = new List<string>();

            _meterBatch = new MeterBatch("");

            listPortNames.AddRange(SerialPort.GetPortNames());

            NumberOfPorts = listPortNames.Count;
            ActualPortCtr = 0;

            var config = new List<SlotConfig>();
            //Add manual port
            if (portConfigFilePathName != null && File.Exists(portConfigFilePathName))
            {
                using (StreamReader file = new StreamReader(portConfigFilePathName))
                {
                    string fileContent = file.ReadToEnd();
                    var deserializeObject = JsonConvert.DeserializeObject<SlotConfig[]>(fileContent);
                    if(deserializeObject  != null && deserializeObject.Length != 0) config.AddRange(deserializeObject);
                }

                // Only the first config entry for this slot that has a port name is added. Each
                // entry read needs a non-null Request, because its PortName is read directly.
                foreach (var slotPortConfig in config.Where(slotPortConfig => slotPortConfig.Slot == slot && !string.IsNullOrEmpty(slotPortConfig.Request.PortName)))
                {
                    NumberOfPorts++;
                    listPortNames.Add(slotPortConfig.Request.PortName);
                    break;
                }
            }

            OnProcessUpdate?.Invoke(this,
                new ProcessExecEventArgs("", 0d, string.Format("{0} {1}", NumberOfPorts, Resources.StrPortListDeviceManger), null));

            var getPcbIdSuccessfull = false;
            StopPortScan = false;

            // attempt to find one port
            for (var portIndex = listPortNames.Count - 1; portIndex >= 0; portIndex--)
            {
                // Ports are tried from the end of the list, so the stored port, appended last,
                // comes before the system ports. The stop flag is checked once per port, so the
                // port being tried always finishes first.
                if (StopPortScan)
                {
                    break;
                }

                ++ActualPortCtr;

                serialPort.PortName = listPortNames[portIndex];
                // Progress is the share of ports attempted so far; the 2nd of 4 gives 50. A
                // NumberOfPorts of 0 is replaced by 1 so the division never divides by zero.
                var progress = 100d * ActualPortCtr / (NumberOfPorts > 0 ? NumberOfPorts: 1);

                OnProcessUpdate?.Invoke(this,
                    new ProcessExecEventArgs(GetPortScanState(), progress,
                        serialPort.PortName + ": " + Resources.StrPortAccessRequest, null));

                if (serialPort.IsOpen)
                {
                    continue;
                }

                PortConfig port;

                try
                {
                    // The batch is cleared so it holds only the probe meter for this port, with
                    // register watching, min/max checks and file updates switched off.
                    _meterBatch.RemoveAllMeters();

                    port = new PortConfig {PortName = serialPort.PortName, Type = _portType};

                    _currentGenesis = new GenesisMeter(slot, port, createRequestPort:true);

                    if (_currentGenesis == null)
                    {
                        return false;
                    }

                    _currentGenesis.Configuration.UseRegisterWatchService = false;
                    _currentGenesis.Configuration.UseMinMaxCheck = false;
                    _currentGenesis.Configuration.AutoUpdateFiles = false;

                    _meterBatch.AddMeter(_currentGenesis);
                }
                catch (Exception)
                {
                    // A failure while creating or setting up the meter is reported, and the scan
                    // moves on to the next port.
                    OnProcessUpdate?.Invoke(this,
                        new ProcessExecEventArgs(GetPortScanState(), progress,
                            serialPort.PortName + ": " + Resources.StrPortFailedToOpen, null));
                    continue;
                }

                // A request port that did not open is skipped without a progress message.
                if (_currentGenesis != null && !_currentGenesis.RequestPort.IsOpen())
                    continue;

                OnProcessUpdate?.Invoke(this,
                    new ProcessExecEventArgs(GetPortScanState(), progress,
                        serialPort.PortName + ": " + Resources.StrPortSuccessfullyAccessed,
                        null));

                // An empty PCB id means no meter answered on this port.
                if (_currentGenesis == null || string.Empty == _currentGenesis.GetPcbId())
                {
                    OnProcessUpdate?.Invoke(this,
                        new ProcessExecEventArgs(GetPortScanState(), progress,
                            serialPort.PortName + ": " + Resources.StrRequestPortDetectionFailed,
                            null));
                    continue;
                }

                AutoDetectedPortName = serialPort.PortName;
                getPcbIdSuccessfull = true;

                // The config file is rewritten with the whole list, including other slots'
                // entries, only when this exact slot and port pair is not yet stored. The
                // comparison is exact, so a port name that differs only in case counts as new.
                if (!config.Any(c => c.Slot == slot && c.Request.PortName == AutoDetectedPortName))
                {
                    config.Add(new SlotConfig() {Slot = slot, Request = port});
                    var json = JsonConvert.SerializeObject(config);
                    if(portConfigFilePathName != null) File.WriteAllText(portConfigFilePathName, json);
                }

                break;
            }

            // After the loop, both the probe SerialPort and the batch are disposed, whether or not
            // a port was found.
            serialPort.Dispose();
            _meterBatch?.Dispose();

            return getPcbIdSuccessfull;
        }

        #endregion
    }
}
