/*
 * Reads a water meter's registers, writes programming parameter sets to it and checks that the
 * values read back match the values written. Parameter lists come from a JSON file or a web
 * service. RawProgrammingParametersFilterAndSort normalizes them into RecoveryRegisterItem lists,
 * and WriteRegisters writes them in three phases: prepare, the parameter list itself, then
 * finalize. FinalReadRegisters copies fresh read-back values into RecoveryRegisters, and
 * CompareRegisters checks them against the write values. CompareRegisters only runs when the PCB
 * ids recorded at write time and at read time are equal. Registers that fail comparison and are on
 * the restore list are queued for RestoreAndCompareRegistersAfterReboot.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using NLog;
using Jaltelio.Common.CommonCore.Consts;
using Jaltelio.Common.CommonCore.Configuration;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.Registers;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.Registers.DataTypes;
using Jaltelio.Common.Logic.ProductionOrderCore;
using Jaltelio.Common.Logic.SoftwareAccessHelper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.GenesisCore.Properties;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.GenesisConfig;
using Jaltelio.Common.Utils.ProcessExec;
using Jaltelio.Common.Utils.ProcessExec.EventArguments;

namespace Jaltelio.Common.Hardware.WaterMeter.Genesis.GenesisCore
{
    // ! <summary>
    // ! RegisterRestorer with register mapping.
    // ! </summary>
    public class RegisterRestorer : IProcessState
    {
        /// <summary>
        /// PCB id of the meter last written by WriteRegisters, or set by ReadPresetRegisters or
        /// EnableCompareExternalSetRegisters. It starts null and _pcbIdFinalRegisterRead starts as
        /// "?", so CompareRegisters returns false until both have been set from a meter.
        /// </summary>
        private string _pcbIdWriteRegisters;
        /// <summary>
        /// Lets InitialReadRegisters skip a second full read of the same meter while
        /// _initialRegisters still holds items.
        /// </summary>
        private string _pcbIdInitialRegisterRead = "?";
        /// <summary>
        /// Set by FinalReadRegisters and ReadPresetRegisters. CompareRegisters requires it to equal
        /// _pcbIdWriteRegisters.
        /// </summary>
        private string _pcbIdFinalRegisterRead = "?";

        // ! <summary>
        // ! holds all register read back values during restore/EOL. different filter !excludedFromRead... (incorrect access issues & value backup issues).
        // ! </summary>
        private List<RecoveryRegisterItem> _initialRegisters = new List<RecoveryRegisterItem>();
        /// <summary>
        /// Rebuilt by BuildReadableRegisterDictionary for FinalReadRegisters and ReadRegisters.
        /// Each item starts with the dictionary's stored value as its write value and receives its
        /// ReadBackValue from ReadRegistersSet.
        /// </summary>
        private List<RecoveryRegisterItem> _finalRegisters = new List<RecoveryRegisterItem>();
        /// <summary>
        /// Sorted idents of the list most recently passed to WriteRegisters. The list is replaced
        /// on every call, not merged.
        /// </summary>
        private List<string> _dbParameterRegisterList = new List<string>();
        /// <summary>
        /// Sorted idents of _initialRegisters, refreshed on each initial read that is not served
        /// from the cache.
        /// </summary>
        private List<string> _initialRegisterList = new List<string>();
        /// <summary>
        /// Sorted idents of _finalRegisters, refreshed by FinalReadRegisters after the readable set
        /// is built.
        /// </summary>
        private List<string> _finalRegisterList = new List<string>();
        /// <summary>
        /// Readonly reference, so BuildReadableRegisterDictionary clears and refills it in place
        /// with whatever _finalRegisterList holds at that moment.
        /// </summary>
        private readonly List<string> _readableRegisterList = new List<string>();

        // ! <summary>
        // ! List of register names whose values are not parsed with reversed byte order.
        // ! </summary>

        private static readonly List<string> _unReversedParameters = new List<string>
            {
                "SENSUSRADIO_Authentification", "SENSUSRADIO_EncryptionKey", "SENSUSRADIO_TfxSecondaryChannelInfo_1", "SENSUSRADIO_TfxSecondaryChannelInfo_2",
                "SENSUSRADIO_CustomerText", "SENSUSRADIO_Tfx_Structure", "GENESISFLOW_DisplayPow10", "METROLOGYASST_FlowPoint", "CUSTOMER_SerialNumber", "SYSTEM_CustomerSerialNumber0",
                "SYSTEM_CustomerSerialNumber1", "SYSTEM_CustomerSerialNumber2", "SYSTEM_CustomerSerialNumber3", "TESTMANAGER_OutputFile"
            };

        /// <summary>
        /// CompareRegisters drops these names before comparing, so they can never count as a
        /// mismatch or land in FailedComparisonRegisters.
        /// </summary>
        private static readonly List<string> _excludedFromCompareParameters = new List<string>
            {
                "CUSTOMER_AlarmVisualMask", "CUSTOMER_AppArrangement", "SENSUSRADIO_UpgFWVersion"
            };

        /// <summary>
        /// When one of these fails comparison, its item is added to RestoreRegistersAfterReboot and
        /// HasRestoreRegistersAfterRebootIfCompareFailed is set, which enables
        /// RestoreAndCompareRegistersAfterReboot.
        /// </summary>
        private static readonly List<string> _restoreAfterRebootIfCompareFailed = new List<string>
            {
                "CUSTOMER_AlarmEnableMask",
            };

        /// <summary>
        /// Applied in field-update mode in two places. RawProgrammingParametersFilterAndSort drops
        /// these names from its output, and WriteRegisterParameterSet skips them again. A list
        /// built another way still never writes them during a field update.
        /// </summary>
        private static readonly List<string> _fieldUpdateBlacklist = new List<string>
            {
                "CUSTOMER_AlarmVisualMask", "CUSTOMER_BackupCalendarSeconds", "CUSTOMER_InstallationTime", "CUSTOMER_InternalLoginTest", "CUSTOMER_RebootCount", "CUSTOMER_TriggerAlarmCancel",
                "FLEXNETSERIAL_FwdlState", "FLEXNETSERIAL_UpgState", "GENESISFLOW_AmplitudePeakDetectEnd",
                "GENESISFLOW_ArrowThreshold", "GENESISFLOW_CalFactor1", "GENESISFLOW_CalFactor2", "GENESISFLOW_CalFactor3", "GENESISFLOW_DelayedLedOff", "GENESISFLOW_DisplayLeadingZeros",
                "GENESISFLOW_DisplayPow10", "GENESISFLOW_DisplayUnits", "GENESISFLOW_DisplayVolumeRow2", "GENESISFLOW_FireBuffer1", "GENESISFLOW_FireBuffer2", "GENESISFLOW_FireBuffer3",
                "GENESISFLOW_FirstHitLvlDown1", "GENESISFLOW_FirstHitLvlDown2", "GENESISFLOW_FirstHitLvlDown3", "GENESISFLOW_FirstHitLvlUp1", "GENESISFLOW_FirstHitLvlUp2", "GENESISFLOW_FirstHitLvlUp3",
                "GENESISFLOW_FirstHitMinimum", "GENESISFLOW_FirstHitPercent1", "GENESISFLOW_FirstHitPercent2", "GENESISFLOW_FirstHitPercent3", "GENESISFLOW_FirstHitShift", "GENESISFLOW_FirstHitUpdatePeriod",
                "GENESISFLOW_ForwardArrow", "GENESISFLOW_FractionalBars", "GENESISFLOW_HardErrorLimit", "GENESISFLOW_InstallationCorrectionEnabled", "GENESISFLOW_InstallationDetectionStatus",
                "GENESISFLOW_InstallationDetectionThreshold", "GENESISFLOW_InstallationType", "GENESISFLOW_LookupFileCrc", "GENESISFLOW_LowFlowMaxPeriod", "GENESISFLOW_LowFlowThreshold",
                "GENESISFLOW_MaxDeltaToFDeviation", "GENESISFLOW_MaxDeltaToFRange", "GENESISFLOW_MaxTempRange", "GENESISFLOW_MaxValidAmplitude", "GENESISFLOW_MaxValidDeltaToF", "GENESISFLOW_MaxValidToF",
                "GENESISFLOW_MeterSize", "GENESISFLOW_MinValidAmplitude", "GENESISFLOW_MinValidToF", "GENESISFLOW_NumFirePulses", "GENESISFLOW_PipeFillingDelay", "GENESISFLOW_ResetAccumulators",
                "GENESISFLOW_SampleRate", "GENESISFLOW_StartHit", "GENESISFLOW_StoreCalibration", "GENESISFLOW_Timeout", "GENESISFLOW_ToFErrorLimit", "GENESISFLOW_ToFTempCalibrate", "GENESISFLOW_ToFTempOffset1",
                "GENESISFLOW_ToFTempOffset2", "GENESISFLOW_ToFTempOffset3", "GENESISFLOW_TriggerActive", "GENESISFLOW_TriggerIdle", "GENESISFLOW_TriggerTest", "GENESISFLOW_UnscaledFwd", "GENESISFLOW_UnscaledRev",
                "GENESISFLOW_UpdateThreshold", "GENESISFLOW_ZeroOffset1", "GENESISFLOW_ZeroOffset2", "GENESISFLOW_ZeroOffset3", "IRDA_PulseSequence", "LOGGER_TriggerLogFlush", "METROLOGYASST_GenerateFwdPulses",
                "METROLOGYASST_GenerateRevPulses", "METROLOGYASST_ILoopMaxFlowRate", "METROLOGYASST_ILoopRate", "METROLOGYASST_LatestFlowRate", "METROLOGYASST_PressureMeasure", "NFC_EraseRMA", "NFC_ForceUpdate",
                "PERIODICLOG_AverageFlowPeriod", "PERIODICLOG_PeriodicLogLifeTimeCounter", "PERIODICLOG_ResetCounter", "POWERMON_TotalUsedCharge", "POWERMON_TotalUsedSeconds", "SENSUSRADIO_AverageFlowPeriod",
                "SENSUSRADIO_Dewa_Structure", "SENSUSRADIO_DutyCycleCredit", "SENSUSRADIO_MetroRadioLifeTimeCounter", "SENSUSRADIO_OmsLastMessageCounter", "SENSUSRADIO_PersistenceGroup1", "SENSUSRADIO_PersistenceGroup2",
                "SENSUSRADIO_PersistenceGroup3", "SENSUSRADIO_PersistenceGroup4", "SENSUSRADIO_PersistenceGroup5", "SENSUSRADIO_PersistenceGroup6", "SENSUSRADIO_PressureCalibration", "SENSUSRADIO_PressureGaugeOffset",
                "SENSUSRADIO_ReceivedBytesCounter", "SENSUSRADIO_ResetCounter", "SENSUSRADIO_SentBytesCounter", "SENSUSRADIO_SystemState", "SENSUSRADIO_TestModeTime", "SENSUSRADIO_Tfx_Sec_Chan_Info1",
                "SENSUSRADIO_Tfx_Sec_Chan_Info2", "SENSUSRADIO_Tfx_Structure", "SENSUSRADIO_UpgFWVersion", "SENSUSRADIO_UtcTimeOffset", "SENSUSRADIO_WakeupInterval", "SYSTEM_CalendarSeconds",
                "SYSTEM_CheckPresence", "SYSTEM_CRC", "SYSTEM_CRC32", "SYSTEM_CustomerSerialNumber0", "SYSTEM_CustomerSerialNumber1", "SYSTEM_CustomerSerialNumber2", "SYSTEM_CustomerSerialNumber3",
                "SYSTEM_DriveCapacity", "SYSTEM_ExitReason", "SYSTEM_TriggerUpgrade"
            };

        /// <summary>
        /// BuildReadableRegisterDictionary omits these names, so initial and final sweeps never
        /// read them. FinalReadRegisters therefore never refreshes their ReadBackValue in
        /// RecoveryRegisters.
        /// </summary>
        private static readonly List<string> _excludedFromReadParameters = new List<string>
            {
                "CUSTOMER_InternalLoginTest", "CUSTOMER_AlarmVisualAutoClearMask",
                "SYSTEM_CRC", "SYSTEM_CRC32", "SYSTEM_ExitReason", "SYSTEM_DriveCapacity",
                "GENESISFLOW_TriggerActive", 
                "SENSUSRADIO_CurrentLoopMax", "SENSUSRADIO_CurrentLoopSource",
                "SENSUSRADIO_CustomerText", "SENSUSRADIO_TfxSecondaryChannelInfo_1", "SENSUSRADIO_TfxSecondaryChannelInfo_2",
            };
        


        /// <summary>
        /// Holds register default values and register write order.
        /// </summary>
        private static readonly List<RecoveryRegisterItem> _prepareProgramming = new List<RecoveryRegisterItem>
            {
                new RecoveryRegisterItem("GENESISFLOW_SealDisplay", new byte[]{0x00}, null)
            };
        
        /// <summary>
        /// Written after the parameter list on every WriteRegisters call, in the order listed. An
        /// item is kept only when some meter register ident contains its name.
        /// </summary>
        private static readonly List<RecoveryRegisterItem> _finalizeProgrammingAll = new List<RecoveryRegisterItem>
            {
                new RecoveryRegisterItem("LOGGER_TriggerLogFlush", new byte[]{0x01}, null),
                new RecoveryRegisterItem("GENESISFLOW_TriggerIdle", new byte[]{0x00}, null)
            };
        
        /// <summary>
        /// Added only when the meter's Region equals "EMEA". It is written after the common
        /// finalize items, in the order listed.
        /// </summary>
        private static readonly List<RecoveryRegisterItem> _finalizeProgrammingEmea = new List<RecoveryRegisterItem>
            {
                new RecoveryRegisterItem("SENSUSRADIO_ResetCounter", new byte[]{0x00}, null),
                new RecoveryRegisterItem("SENSUSRADIO_SystemState", new byte[]{0xFF}, null),
                new RecoveryRegisterItem("GENESISFLOW_SealDisplay", new byte[]{0x01}, null),
                new RecoveryRegisterItem("PERIODICLOG_ResetCounter", new byte[]{0x00}, null)
            };
        
        /// <summary>
        /// Used only when fieldUpdate is false. It is added to the finalize list first, so it is
        /// written before _finalizeProgrammingAll.
        /// </summary>
        private static readonly List<RecoveryRegisterItem> _finalizeProgrammingEol = new List<RecoveryRegisterItem>
            {
                new RecoveryRegisterItem("GENESISFLOW_ResetAccumulators", new byte[]{0x01}, null),
                new RecoveryRegisterItem("NFC_EraseRMA", new byte[]{0x01}, null),
                new RecoveryRegisterItem("CUSTOMER_RebootCount", new byte[]{0x00}, null),
                
            };

        /// <summary>
        /// WriteRegisters adopts its input list here only while this is empty, so later reads write
        /// their values into the caller's own items. FinalReadRegisters copies read-back bytes into
        /// these items by ident.
        /// </summary>
        public List<RecoveryRegisterItem> RecoveryRegisters { get; set; }
        /// <summary>
        /// Set by CompareRegisters on a qualifying mismatch and cleared at the start of
        /// RestoreAndCompareRegistersAfterReboot.
        /// </summary>
        public bool HasRestoreRegistersAfterRebootIfCompareFailed { get;  private set; }
        public int RecoveryRegisterCount => RecoveryRegisters.Count;


        /// <summary>
        /// Raised once at each phase start and once per register written, read or compared,
        /// carrying a progress percentage derived from _actualRegisterCtr.
        /// </summary>
        public event EventHandler<ProcessExecEventArgs> OnProcessUpdate;

        /// <summary>
        /// Each failed comparison appends a new item holding the target bytes and the actual bytes.
        /// FinalReadRegisters clears it before a new read.
        /// </summary>
        public List<RecoveryRegisterItem> FailedComparisonRegisters { get; }
        /// <summary>
        /// Holds the same item instances that CompareRegisters received, not copies.
        /// FinalReadRegisters clears it.
        /// </summary>
        public List<RecoveryRegisterItem> RestoreRegistersAfterReboot { get; }

        /// <summary>
        /// Progress counter shared by all write, read and compare loops. WriteRegisters resets it
        /// once, and WriteRegisterParameterSet never does, so progress keeps climbing across the
        /// prepare, parameter and finalize phases.
        /// </summary>
        private int _actualRegisterCtr = 0;
        private IGenesisMeter _currentGenesis;
        
       
        /// <summary>
        /// The three public lists are created empty here, so callers can add to them and count them
        /// before any read or write.
        /// </summary>
        public RegisterRestorer(IGenesisMeter currentGenesis)
        {
            _currentGenesis = currentGenesis;
            RecoveryRegisters = new List<RecoveryRegisterItem>();
            RestoreRegistersAfterReboot = new List<RecoveryRegisterItem>();
            FailedComparisonRegisters = new List<RecoveryRegisterItem>();
        }

        /// <summary>
        /// Replaces the meter used by later calls. It leaves the cached ids and lists as they are,
        /// so the id checks in InitialReadRegisters and CompareRegisters decide what is reused.
        /// </summary>
        public void RenewMeter(IGenesisMeter currentGenesis)
        {
            _currentGenesis = currentGenesis;
        }

        /// <summary>
        /// Same effect as RenewMeter: only the meter reference changes.
        /// </summary>
        public void AssignGenesis(IGenesisMeter genesisMeter)
        {
            _currentGenesis = genesisMeter;
        }

        /// <summary>
        /// Makes both ids equal to the current meter's PcbId. CompareRegisters can then proceed on
        /// values that were written by something other than WriteRegisters.
        /// </summary>
        public void EnableCompareExternalSetRegisters()
        {
            _pcbIdFinalRegisterRead = _currentGenesis.PcbId;
            _pcbIdWriteRegisters = _currentGenesis.PcbId;
        }

        /// <summary>
        /// Serializes the whole list as JSON and overwrites any existing file. Any exception is
        /// printed to the console and turned into false.
        /// </summary>
        public static bool ExportRawProgrammingParametersToFile(string path, string fileName, List<ProgrammingParameters> programmingParameters)
        {
            try
            {
                var filePath = Path.Combine(path, fileName);
                
                string json = JsonConvert.SerializeObject(programmingParameters);
                File.WriteAllText(filePath, json);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                return false;
            }

            return true;
        }
        
        /// <summary>
        /// Fills programmingParameters from the first file in paramsRootPath whose name contains
        /// the region, the meter size, "RawParams" and ".json". It returns false on empty
        /// arguments, an empty folder, no match or any exception.
        /// </summary>
        public static bool ImportRawProgrammingParametersFromFile(string paramsRootPath, string region, string meterSize, List<ProgrammingParameters> programmingParameters)
        {
            if (string.IsNullOrEmpty(paramsRootPath) 
                || string.IsNullOrEmpty(region) 
                || string.IsNullOrEmpty(meterSize)) return false;
            
            // Cleared only after the argument checks pass. From here on, a failed import leaves
            // the caller's list empty.
            programmingParameters.Clear();

            try
            {
                var paramFilesArray = Directory.GetFiles(paramsRootPath);

                if (paramFilesArray.Length == 0) return false;

                foreach (var filePath in paramFilesArray)
                {
                    var fileName = Path.GetFileName(filePath);
                    
                    // Substring tests only, so a size text that is contained in another size text
                    // can match either file. Directory.GetFiles does not promise an order, and the
                    // first match ends the search.
                    if (fileName.Contains(region) 
                        && fileName.Contains(meterSize)
                        && fileName.Contains("RawParams")
                        && fileName.Contains(".json"))
                    {
                        var path = Path.Combine(paramsRootPath, fileName);

                        if (!File.Exists(path)) return false;
                
                        var jsonString = File.ReadAllText(filePath);
                        // If the JSON deserializes to null, AddRange throws ArgumentNullException,
                        // which the catch turns into false.
                        var deserializedPdl = JsonConvert.DeserializeObject<List<ProgrammingParameters>>(jsonString);
                        programmingParameters.AddRange(deserializedPdl);

                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return false;
            }

            return false;
            
            
        }

        /// <summary>
        /// Records one register whose VakoProgrammedCsdDefault value was replaced by a later
        /// CsdProgramming value.
        /// </summary>
        struct ReplaceVakoByCsd
        {
            public string RegisterName;
            public List<byte> VakoValue;
            public List<byte> CsdValue;
        }
        

        /// <summary>
        /// Turns raw parameters into RecoveryRegisterItem entries appended to recoveryRegisters,
        /// sorted ordinally by name, one per name. Values are byte-reversed unless the name is in
        /// _unReversedParameters. In field-update mode, blacklisted names are dropped. It fails on
        /// empty input, an empty register name, no CsdProgramming entry or any exception.
        /// </summary>
        public static StatusReturn RawProgrammingParametersFilterAndSort(List<ProgrammingParameters> rawProgParams, List<RecoveryRegisterItem> recoveryRegisters, out string errorMsg, bool fieldUpdate)
        {
            errorMsg = "";

            try
            {
                // A null or empty input fails without touching recoveryRegisters or setting an
                // error message.
                if (rawProgParams == null || rawProgParams.Count == 0) return StatusReturn.Failure;

                var csdParameterRegisters = new List<string>();
                var vakoParameterRegisters = new List<string>();
                var preVakoParameterRegisters = new List<string>();
                var finalRegisters = new List<string>();
                var duplicateRegisters = new List<string>();
                var blacklistedRegisters = new List<string>();
                var replaceVakoByCsdList = new List<ReplaceVakoByCsd>();
                
                var sortedProgParams = new List<ProgrammingParameters>();

                foreach (var actParam in rawProgParams)
                {
                    // Output is appended only after the loop, so this early failure adds nothing
                    // to recoveryRegisters.
                    if (string.IsNullOrEmpty(actParam.RegisterName)) return StatusReturn.Failure;


                    if (finalRegisters
                        .Any(a => actParam.RegisterName.Equals(a)))
                        duplicateRegisters.Add(actParam.RegisterName);

                    // Blacklisted entries are skipped before classification, so they count toward
                    // no source list and never reach the output.
                    if (fieldUpdate &&
                        _fieldUpdateBlacklist.Contains(actParam.RegisterName))
                    {
                        blacklistedRegisters.Add(actParam.RegisterName);
                        continue;
                    }
                    finalRegisters.Add(actParam.RegisterName);

                    // Only the CsdProgramming count is checked later: at least one such entry is
                    // required for success.
                    switch (actParam.Source)
                    {
                        case ProgrammingSource.VakoProgrammedCsdDefault:
                            preVakoParameterRegisters.Add(actParam.RegisterName);
                            break;
                        case ProgrammingSource.CsdProgramming:
                            csdParameterRegisters.Add(actParam.RegisterName);
                            break;
                        case ProgrammingSource.VakoIgnoredCsdDefault:
                            vakoParameterRegisters.Add(actParam.RegisterName);
                            break;
                    }

                    // These values are copied as they arrive. All other values are reversed below.
                    if (_unReversedParameters.Contains(actParam.RegisterName))
                    {
                        // The first entry seen for a name is kept. A later duplicate replaces it
                        // only in the Csd-over-Vako case below. Any other duplicate is dropped.
                        if (sortedProgParams
                            .All(a => !actParam.RegisterName.Equals(a.RegisterName)))
                        {
                            sortedProgParams.Add(actParam);
                        }
                        else if (actParam.Source == ProgrammingSource.CsdProgramming &&
                                 sortedProgParams.Any(a=>actParam.RegisterName.Equals(a.RegisterName) &&
                                                         a.Source == ProgrammingSource.VakoProgrammedCsdDefault))
                        {
                            // Example: a name arrives first as VakoProgrammedCsdDefault {01} and
                            // later as CsdProgramming {02}, so the output holds {02} with source
                            // CsdProgramming. In the opposite order, the Csd entry stays.
                            var replacedParam = sortedProgParams
                                .LastOrDefault(a => actParam.RegisterName.Equals(a.RegisterName));
                            
                            var replacement = new ReplaceVakoByCsd
                            {
                                RegisterName = actParam.RegisterName, VakoValue = new List<byte>(), CsdValue = new List<byte>()
                            };

                            if (replacedParam != null)
                            {
                                replacement.VakoValue.AddRange(replacedParam.RegisterValue);
                                replacement.CsdValue.AddRange(actParam.RegisterValue);

                                replaceVakoByCsdList.Add(replacement);
                                sortedProgParams.Remove(replacedParam);
                                sortedProgParams.Add(actParam);
                            }
                        }
                        
                    }
                    else
                    {
                        // Reversed with LINQ into a new array. For example, {0x12, 0x34} becomes
                        // {0x34, 0x12}, and this reversed copy is what goes into the output.
                        var reversedArray = actParam.RegisterValue.Reverse().ToArray();

                        if (sortedProgParams
                            .All(a=>!actParam.RegisterName.Equals(a.RegisterName)))
                        {
                            // A new ProgrammingParameters is built so the reversed bytes are
                            // stored without changing the raw input entry.
                            sortedProgParams.Add(new ProgrammingParameters(actParam.RegisterName, 
                                reversedArray,actParam.Source));
                        }
                        else if (actParam.Source == ProgrammingSource.CsdProgramming &&
                                 sortedProgParams.Any(a=>actParam.RegisterName.Equals(a.RegisterName) &&
                                                         a.Source == ProgrammingSource.VakoProgrammedCsdDefault))
                        {
                            var replacedParam = sortedProgParams
                                .LastOrDefault(a => actParam.RegisterName.Equals(a.RegisterName));
                            
                            var replacement = new ReplaceVakoByCsd
                            {
                                RegisterName = actParam.RegisterName, VakoValue = new List<byte>(), CsdValue = new List<byte>()
                            };

                            if (replacedParam != null)
                            {
                                replacement.VakoValue.AddRange(replacedParam.RegisterValue);
                                // The stored Vako value here is already reversed, so both recorded
                                // values are in output byte order.
                                replacement.CsdValue.AddRange(reversedArray);

                                replaceVakoByCsdList.Add(replacement);
                                sortedProgParams.Remove(replacedParam);
                                
                                sortedProgParams.Add(new ProgrammingParameters(actParam.RegisterName, 
                                    reversedArray,actParam.Source));
                            }
                        }
                    }
                }

                // Ordinal name order fixes the order in which WriteRegisters later writes the
                // parameter phase.
                sortedProgParams.Sort((x, y) => string.Compare(x.RegisterName, y.RegisterName, StringComparison.Ordinal));

                csdParameterRegisters.Sort();
                preVakoParameterRegisters.Sort();
                vakoParameterRegisters.Sort();
                finalRegisters.Sort();
                duplicateRegisters.Sort();
                blacklistedRegisters.Sort();
                        
                replaceVakoByCsdList.Sort((x, y) => string.Compare(x.RegisterName, y.RegisterName, StringComparison.Ordinal));


                // Each item gets its value as the write value and a null read-back. Items are
                // appended, so any existing contents of recoveryRegisters stay in front.
                if (sortedProgParams.Count > 0)
                {
                    foreach (var sortedParam in sortedProgParams)
                    {
                        var recoveryRegister =
                            new RecoveryRegisterItem(sortedParam.RegisterName, sortedParam.RegisterValue, null);
                        
                        recoveryRegisters.Add(recoveryRegister);
                    }
                }


                // The sorted items have already been appended when this failure is returned, so
                // callers that retry should clear the list first.
                if (csdParameterRegisters.Count == 0)
                {
                    errorMsg = Resources.StrErrorMsgCsdMissing;
                    return StatusReturn.Failure;
                }
            }
            catch (Exception)
            {
                return StatusReturn.Failure;
            }

             
             
            return StatusReturn.Success;
        }



        /// <summary>
        /// Asks the final-check service for the parameters of one PCB, passing 30000 as the request
        /// timeout argument. The JSON reply goes through RawProgrammingParametersFilterAndSort. An
        /// empty reply, an empty list or any exception gives Failure.
        /// </summary>
        public static StatusReturn DownloadProgrammingParametersFromDb(string pcbId, List<RecoveryRegisterItem> recoveryRegistersDb, out string errorMsg, bool fieldUpdate)
        {
            errorMsg = "";

            if (string.IsNullOrEmpty(pcbId)) return StatusReturn.Failure;

            try
            {

                var serviceUrl = ServiceUrls.GenesisFinalCheckServiceUrl() + "GetProgrammingParameters?PcbID=" + pcbId;
                var response = LocalWebRequest.GetRequest(serviceUrl, 30000, null, false);

                if (string.IsNullOrEmpty(response))
                {
                    return StatusReturn.Failure;
                }

                var rawProgrammingParameters = JsonConvert.DeserializeObject<List<ProgrammingParameters>>(response);
                
                if (rawProgrammingParameters == null || rawProgrammingParameters.Count == 0)
                {
                    return StatusReturn.Failure;
                }

                // errorMsg and the appended items come entirely from the filter step.
                return RawProgrammingParametersFilterAndSort(rawProgrammingParameters, recoveryRegistersDb, out errorMsg, fieldUpdate);
            }
            catch (Exception)
            {
                return StatusReturn.Failure;
            }

        }


        /// <inheritdoc />
        public StatusReturn EolProgrammingRegisters(List<RecoveryRegisterItem> recoveryRegistersDb, CancellationToken cancellationToken)
        {
            // End-of-line programming is a WriteRegisters call with fieldUpdate false, so the
            // blacklist is not applied and the EOL finalize items are included.
            return WriteRegisters(recoveryRegistersDb, cancellationToken, false);
        }

        /// <summary>
        /// Returns error status if register value is not in valid range of datatype (e.g. enumeration)
        /// parameters out: errorMessage
        /// </summary>
        /// <param name="recReg"></param>
        /// <param name="regDef"></param>
        /// <param name="checkDefault"></param>
        /// <returns></returns>
        public static StatusReturn ValidateRegisterRange(RecoveryRegisterItem recReg, RegisterDefinition regDef, out string errorMessage, bool checkDefault = false)
        {
            errorMessage = null;

            try
            {
                // Any exception from the range check becomes Failure, with the exception text as
                // the message.
                return RegisterCheck.CheckRange(regDef, recReg.WriteValue, out errorMessage, checkDefault);
            }
            catch (Exception e)
            {
                errorMessage = e.Message;
                return StatusReturn.Failure;
            }
        }

        /// <summary>
        /// Writes an eol recovery parameter set to the meter
        /// input must be a DB parameter list!
        /// actual meter model is used to select the regom set in meter 
        /// </summary>
        /// <param name="recoveryRegistersDb"></param>
        /// <param name="cancellationToken"></param>
        /// <param name="fieldUpdate">blacklisted registers are not updated if true</param>
        /// <returns></returns>
        public StatusReturn WriteRegisters (List<RecoveryRegisterItem> recoveryRegistersDb, CancellationToken cancellationToken, bool fieldUpdate)
        {
            // A missing meter or PCB id, or a null or empty list, fails before any counter or
            // state is changed.
            if (_currentGenesis == null || string.IsNullOrEmpty(_currentGenesis.PcbId) || recoveryRegistersDb == null || recoveryRegistersDb.Count == 0) return StatusReturn.Failure;

            if (RecoveryRegisters == null)
            {
                RecoveryRegisters = new List<RecoveryRegisterItem>();
            }

            // The caller's list is adopted by reference only when no earlier list is held. A
            // second run with RecoveryRegisters still filled keeps the old items for later
            // read-back and comparison.
            if (RecoveryRegisters.Count == 0)
            {
                RecoveryRegisters = recoveryRegistersDb;
            }

            _actualRegisterCtr = 0;
            _dbParameterRegisterList.Clear();
            // Replaces the previous sorted ident list.
            _dbParameterRegisterList = recoveryRegistersDb.Select(register => register.RegisterIdent).ToList();
            _dbParameterRegisterList.Sort();
            
            // One definitions snapshot is shared by all three phases and by the finalize filtering
            // below.
            var meterRegisters = _currentGenesis.GetConfigRegistersDefinitions();

            var finalizeProgRegList = new List<RecoveryRegisterItem>();
            
            // Finalize items are chosen in this order: EOL items (not in field updates), then
            // common items, then EMEA items.
            if (!fieldUpdate)
            {
                // A finalize item is kept when any meter ident contains its name as a substring,
                // not only when the names are equal.
                finalizeProgRegList.AddRange(_finalizeProgrammingEol
                    .Where(register => meterRegisters.MeterRegisterDic
                        .Any(x => x.Key.GetIdent().Contains(register.RegisterIdent))));
            }
            
            finalizeProgRegList.AddRange(_finalizeProgrammingAll
                .Where(register => meterRegisters.MeterRegisterDic
                    .Any(x => x.Key.GetIdent().Contains(register.RegisterIdent))));

            if (_currentGenesis.Region.Equals("EMEA"))
            {
                finalizeProgRegList.AddRange(_finalizeProgrammingEmea
                    .Where(register => meterRegisters.MeterRegisterDic
                        .Any(x => x.Key.GetIdent().Contains(register.RegisterIdent))));
            }

            // Progress denominator. Example: 50 parameters, 1 prepare item and 5 finalize items
            // give 56, so the 28th written register reports 50 percent. Items skipped for write
            // privilege still advance the counter.
            var cTotal = recoveryRegistersDb.Count > 0 ? recoveryRegistersDb.Count : 1;
            
            cTotal += _prepareProgramming.Count;
            cTotal += finalizeProgRegList.Count;
            
            OnProcessUpdate?.Invoke(this, new ProcessExecEventArgs(Resources.StrRegisterRecoveryPreparation,
                null, Resources.StrRegisterRecoveryPreparation, null, StatusReturn.Undefined, null));
                
            // The phases run strictly in order, and a failing phase stops the rest. Each phase
            // logs out of the meter itself before returning.
            if (StatusReturn.Failure == WriteRegisterParameterSet(_prepareProgramming,
                cTotal, meterRegisters, cancellationToken, fieldUpdate))
            {
                return StatusReturn.Failure;
            }
            
            OnProcessUpdate?.Invoke(this, new ProcessExecEventArgs(Resources.StrRegisterRecoveryExec,
                null, Resources.StrRegisterRecoveryExec, null, StatusReturn.Undefined, null));
            
            if (StatusReturn.Failure == WriteRegisterParameterSet(recoveryRegistersDb,
                cTotal, meterRegisters, cancellationToken, fieldUpdate))
            {
                return StatusReturn.Failure;
            }
            
            OnProcessUpdate?.Invoke(this, new ProcessExecEventArgs(Resources.StrRegisterRecoveryFinalization,
                null, Resources.StrRegisterRecoveryFinalization, null, StatusReturn.Undefined, null));
            
            if (StatusReturn.Failure == WriteRegisterParameterSet(finalizeProgRegList,
                cTotal, meterRegisters, cancellationToken, fieldUpdate))
            {
                return StatusReturn.Failure;
            }
            
            // Recorded only after all three phases succeed. After a failed write, CompareRegisters
            // still compares against the previous id.
            _pcbIdWriteRegisters = _currentGenesis.PcbId;

            // Waits 1000 milliseconds before reporting success.
            Thread.Sleep(1000);

            return StatusReturn.Success;
        }
        
        /// <summary>
        /// Logs in again, then writes each item in list order. Unknown registers, out-of-range
        /// values and failed writes abort the set with a logout. Registers without write privilege
        /// at Lvl8 are skipped. The return is Failure when cancelled, otherwise Success.
        /// </summary>
        private StatusReturn WriteRegisterParameterSet (List<RecoveryRegisterItem> recoveryRegistersDb,
            int recRegistersCount, MeterRegisters meterRegisters, CancellationToken cancellationToken, bool fieldUpdate)
        {
            // Logs in again so every phase starts with its own session. Each exit path below logs
            // out.
            _currentGenesis.ReLogin();

            if (!_currentGenesis.IsLoggedOn)
                return StatusReturn.Failure;
            
            foreach (var recReg in recoveryRegistersDb)
            {
                // Blacklisted items are skipped before the counter advances, so in field-update
                // mode the bar may finish below 100 percent.
                if (fieldUpdate && _fieldUpdateBlacklist.Any(regName => recReg.RegisterIdent.Equals(regName)))
                {
                    continue;
                }
                
                _actualRegisterCtr++;

                var progress = (100d * _actualRegisterCtr / recRegistersCount);
                
                RegisterDefinition registerDefinition;

                try
                {
                    // A lookup exception is only logged and is then handled like a missing
                    // definition.
                    registerDefinition = meterRegisters.GetRegisterDefinitionByName(recReg.RegisterIdent);
                }
                catch (Exception e)
                {
                    _currentGenesis.WriteLog(e.Message);
                    registerDefinition = null;
                }

                // One unknown register aborts the remaining items of this set after a progress
                // event naming it.
                if (registerDefinition == null)
                {
                    OnProcessUpdate?.Invoke(this,new ProcessExecEventArgs(Resources.StrWriteRegister +
                                                                          $" {_actualRegisterCtr} / {recRegistersCount}" , progress, Resources.StrErrorMsgRegisterNotFound + " Register: " + recReg.RegisterIdent, null, StatusReturn.Undefined, null));
                    
                    _currentGenesis?.Logout();
                    return StatusReturn.Failure;
                }
                
                //only write params and registers, not para registers.
                if (registerDefinition.RegisterDetail.Privilege.Lvl8 != Access.ReadWrite &&
                    registerDefinition.RegisterDetail.Privilege.Lvl8 != Access.WriteOnly)
                {
                    // Read-only registers are skipped after counting, so they take up progress
                    // without being written.
                    continue;
                }

                // Checked before writing, so an out-of-range value is never sent. The check
                // message is logged and reported before the abort.
                var rangeStatus = ValidateRegisterRange(recReg, registerDefinition, out string statusMessage);
                
                if (rangeStatus == StatusReturn.Failure)
                {
                    _currentGenesis.WriteLog(statusMessage);
                    
                    OnProcessUpdate?.Invoke(this,new ProcessExecEventArgs(Resources.StrWriteRegister +
                                                                          $" {_actualRegisterCtr} / {recRegistersCount}" , progress, statusMessage, null, StatusReturn.Undefined, null));
                    
                    _currentGenesis?.Logout();
                    return StatusReturn.Failure;
                }




                // A failed write stops this set at once. Earlier registers in the set keep their
                // new values.
                if (!_currentGenesis.WriteRegister(recReg.RegisterIdent, recReg.WriteValue, true, false, 4))
                {
                    OnProcessUpdate?.Invoke(this,new ProcessExecEventArgs(Resources.StrWriteRegister +
                                                                          $" {_actualRegisterCtr} / {recRegistersCount}" , progress, Resources.StrErrorMsgRegisterWrite + $" Register: {recReg.RegisterIdent}" , null, StatusReturn.Undefined, null));
                    _currentGenesis?.Logout();
                    return StatusReturn.Failure;
                }
                
                var contentText = "";

                try
                {
                    // A conversion failure is only logged. The finally block still reports
                    // progress, then with empty content text.
                    contentText = RegisterConverter.GetRegisterContentText(registerDefinition, recReg.WriteValue);
                }
                catch (Exception e)
                {
                    _currentGenesis.WriteLog("Could not convert register value of " + recReg.RegisterIdent + "; " + e.Message);
                }
                finally
                {
                    var resultText = Resources.StrWriteRegister + ": " + contentText + " ";
                    OnProcessUpdate?.Invoke(this,new ProcessExecEventArgs(Resources.StrWriteRegister +
                                                                          $" {_actualRegisterCtr} / {recRegistersCount}" , progress, resultText, null, StatusReturn.Undefined, null));
                }


                    
                // Checked after each register, so the current write completes. The loop then
                // exits, logs out and returns Failure.
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }
            }
            
            _currentGenesis?.Logout();
            
            return cancellationToken.IsCancellationRequested ? StatusReturn.Failure : StatusReturn.Success;
        }
        

        /// <summary>
        /// Writes the queued registers again, reads them back and compares them. It runs only once
        /// per flagged comparison, and it returns false at the first failing step.
        /// </summary>
        public bool RestoreAndCompareRegistersAfterReboot(CancellationToken cancellationToken)
        {
            if (!HasRestoreRegistersAfterRebootIfCompareFailed) return false;
            
            // Cleared before the work starts, so a second call returns false unless the comparison
            // below flags a register again.
            HasRestoreRegistersAfterRebootIfCompareFailed = false;

            var meterRegisters = _currentGenesis.GetConfigRegistersDefinitions();
            
            _actualRegisterCtr = 0;
            
            // The denominator comes from three times the RecoveryRegisters count, not from the
            // queued list, and is shared by the write, read and compare steps.
            var totalReg = 3 * RecoveryRegisters.Count;
            
            if (StatusReturn.Failure == WriteRegisterParameterSet(RestoreRegistersAfterReboot,
                totalReg, meterRegisters, cancellationToken, false))
            {
                return false;
            }
            
            // ReadPresetRegisters sets both PCB ids to the current meter, so the id check in
            // CompareRegisters passes here.
            if (!ReadPresetRegisters(RestoreRegistersAfterReboot, cancellationToken))
            {
                return false;
            }
            
            if (!CompareRegisters(RestoreRegistersAfterReboot, cancellationToken))
            {
                return false;
            }

            Thread.Sleep(1000);

            return true;
        }

        /// <summary>
        /// Compares each item's write value with its read-back value after both PCB ids match.
        /// Excluded names, names without a definition and registers without restore capability are
        /// skipped. It returns true only if every checked register matched and no cancellation was
        /// requested.
        /// </summary>
        public bool CompareRegisters(List<RecoveryRegisterItem> recoveryRegisters, CancellationToken cancellationToken)
        {
            // Fails without reporting anything when the read and write ids differ, for example
            // before any write or read.
            if (_pcbIdFinalRegisterRead != _pcbIdWriteRegisters || recoveryRegisters == null) return false;

            _actualRegisterCtr = 0;

            var allRegisterMatched = true;


            var registerNames = recoveryRegisters.Select(register => register.RegisterIdent).ToList();

            //remove exceptions
            foreach (var regName in _excludedFromCompareParameters.Where(regName => registerNames.Any(reg => reg == regName)))
            {
                // Removes the first occurrence of each excluded name in the working copy. The
                // caller's list is left unchanged.
                registerNames.Remove(regName);
            }

            registerNames.Sort();

            // Keeps the percentage from dividing by zero when every name was excluded.
            var totalReg = registerNames.Count > 0 ? registerNames.Count : 1;
                
            var meterRegisters = _currentGenesis.GetConfigRegistersDefinitions();

            foreach (var regName in registerNames)
            {
                _actualRegisterCtr++;

                var progress = (100d * _actualRegisterCtr / totalReg);

                RegisterDefinition registerDefinition = null;

                try
                {
                    registerDefinition = meterRegisters.GetRegisterDefinitionByName(regName);
                }
                catch (Exception e)
                {
                    _currentGenesis.WriteLog("Meter register not defined or application not installed " + regName + "; " + e.Message);
                    allRegisterMatched = false;
                }
                
                // A missing definition was already counted as a mismatch in the catch above. A
                // register without restore capability is skipped silently.
                if (registerDefinition == null || !registerDefinition.RestoreCapability.CheckRestoreCapability())
                {
                    //nop
                }
                else
                {
                    try
                    {
                        // First throws when no item has this name. The outer catch logs that and
                        // marks the run as unmatched.
                        var recReg = recoveryRegisters.First(reg => reg.RegisterIdent.Equals(regName));
                        var registerTargetValue = recReg.WriteValue;

                        var registerActualValue = recReg.ReadBackValue;

                        string resultText = "";

                        var withinTolerance = false;

                        var passed = false;

                        try
                        {
                            int len = registerTargetValue.Length;

                            if (registerTargetValue != null && registerActualValue != null)
                            {
                                // Registers of static type "approximate" are decoded as integers
                                // of their data type and pass within plus or minus 3. Any other
                                // type must match byte for byte.
                                if (registerDefinition.RegisterDetail.StaticType == "approximate")
                                {
                                    long valueTar = 0, valueAct = 0;
                                    if (registerDefinition.DataType.Name.Equals("Int32"))
                                    {
                                        valueTar = RegisterConverter.ByteArrayToValue<int>(registerTargetValue);
                                        valueAct = RegisterConverter.ByteArrayToValue<int>(registerActualValue);
                                    }
                                    else if (registerDefinition.DataType.Name.Equals("UInt32"))
                                    {
                                        valueTar = RegisterConverter.ByteArrayToValue<uint>(registerTargetValue);
                                        valueAct = RegisterConverter.ByteArrayToValue<uint>(registerActualValue);
                                    }
                                    else if (registerDefinition.DataType.Name.Equals("UInt64"))
                                    {
                                        valueTar = (long)RegisterConverter.ByteArrayToValue<ulong>(registerTargetValue);
                                        valueAct = (long)RegisterConverter.ByteArrayToValue<ulong>(registerActualValue);
                                    }
                                    else if (registerDefinition.DataType.Name.Equals("Int64"))
                                    {
                                        valueTar = RegisterConverter.ByteArrayToValue<long>(registerTargetValue);
                                        valueAct = RegisterConverter.ByteArrayToValue<long>(registerActualValue);
                                    }
                                    else if (registerDefinition.DataType.Name.Equals("UInt16"))
                                    {
                                        valueTar = RegisterConverter.ByteArrayToValue<ushort>(registerTargetValue);
                                        valueAct = RegisterConverter.ByteArrayToValue<ushort>(registerActualValue);
                                    }
                                    else if (registerDefinition.DataType.Name.Equals("Int16"))
                                    {
                                        valueTar = RegisterConverter.ByteArrayToValue<short>(registerTargetValue);
                                        valueAct = RegisterConverter.ByteArrayToValue<short>(registerActualValue);
                                    }
                                    else if (registerDefinition.DataType.Name.Equals("Byte"))
                                    {
                                        valueTar = RegisterConverter.ByteArrayToValue<byte>(registerTargetValue);
                                        valueAct = RegisterConverter.ByteArrayToValue<byte>(registerActualValue);
                                    }
                                    else if (registerDefinition.DataType.Name.Equals("SByte"))
                                    {
                                        valueTar = RegisterConverter.ByteArrayToValue<sbyte>(registerTargetValue);
                                        valueAct = RegisterConverter.ByteArrayToValue<sbyte>(registerActualValue);
                                    }

                                    // Example: target 100 passes with actual values from 97 to
                                    // 103, while 104 fails. A data type not listed above leaves
                                    // both values at 0, which passes.
                                    if (valueTar - 3 <= valueAct && valueTar + 3 >= valueAct)
                                    {
                                        withinTolerance = true;
                                    }
                                }
                                else
                                {
                                    // Each equal byte sets passed and the first unequal byte
                                    // clears it and stops. Target {1,2,3} against actual {1,2,4}
                                    // fails at the third byte, and an empty target leaves passed
                                    // false.
                                    for (var i = 0; i < len; i++)
                                    {
                                        if (registerTargetValue[i] == registerActualValue[i])
                                        {
                                            passed = true;
                                        }
                                        else
                                        {
                                            passed = false;
                                            break;
                                        }
                                    }
                                }
                            }
                            
                            // The text always shows the target value, whether or not the
                            // comparison passed.
                            resultText = RegisterConverter.GetRegisterContentText(registerDefinition, registerTargetValue);


                            // A null read-back always fails, even though neither flag could have
                            // been set.
                            if (registerActualValue != null && (passed || withinTolerance))
                            {
                                resultText += " - " + Resources.StrRegisterCompareSucceeded;
                            }
                            else
                            {
                                if (_restoreAfterRebootIfCompareFailed.Any(reg => reg.Equals(regName)))
                                {
                                    HasRestoreRegistersAfterRebootIfCompareFailed = true;
                                    RestoreRegistersAfterReboot.Add(recReg);
                                }

                                // Names containing "EncryptionKey" or "Password" are shown as raw
                                // bytes in the failure text.
                                bool forceBytes = regName.Contains("EncryptionKey") || regName.Contains("Password");
                                var registerRawReadvalue = RegisterConverter.GetRegisterRawText(registerDefinition, registerActualValue, forceBytes);


                                resultText += " - " + Resources.StrMeterValue + $" ({registerRawReadvalue})h - " + Resources.StrRegisterCompareFailed;

                                // A new item is stored holding target and actual bytes, so later
                                // changes to the compared item do not change this record.
                                FailedComparisonRegisters?.Add(new RecoveryRegisterItem(regName, registerTargetValue, registerActualValue));

                                allRegisterMatched = false;
                            }

                        }

                        catch (Exception e)
                        {
                            _currentGenesis.WriteLog("Could not compare register value of " + regName + "; " + e.Message);
                            allRegisterMatched = false;
                        }
                        finally
                        {
                            // No event is raised when an exception came before resultText was
                            // filled. The log entry in the catch is then the only trace.
                            var resultMessage = Resources.StrRegisterCompare + ": " + resultText + " ";

                            if (!string.IsNullOrEmpty(resultText))
                            {
                                OnProcessUpdate?.Invoke(this, new ProcessExecEventArgs(Resources.StrRegisterCompare + $" {_actualRegisterCtr} / {totalReg}", progress, resultMessage, null, passed || withinTolerance ? StatusReturn.Success : StatusReturn.Failure, null));
                            }
                        }

                        // Checked after each compared register. The return value below then
                        // becomes false.
                        if (cancellationToken.IsCancellationRequested)  break;
                    }
                    catch (Exception e)
                    {
                        _currentGenesis.WriteLog("Could not access register for comparison " + regName + "; " + e.Message);
                        allRegisterMatched = false;
                    }
                }
            }

            return allRegisterMatched && !cancellationToken.IsCancellationRequested;
        }

        /// <summary>
        /// reads back all meter registers, db as well as not db as a post task for regom setting
        /// </summary>
        /// <returns></returns>
        public bool FinalReadRegisters(CancellationToken cancellationToken)
        {
            if (_currentGenesis == null) return false;

            bool readStatus;

            try
            {
                // Old queues are cleared first so that only the comparison after this read can
                // fill them.
                RestoreRegistersAfterReboot.Clear();
                FailedComparisonRegisters.Clear();
                
                // An empty readable set returns false before any read or event.
                if (!BuildReadableRegisterDictionary(ref _finalRegisters)) return false;

                OnProcessUpdate?.Invoke(this, new ProcessExecEventArgs(Resources.StrReadRegister ?? "", 0, Resources.StrReadRegistersAfterUpdate, null, StatusReturn.Undefined, null));

                _finalRegisterList.Clear();
                _finalRegisterList = _finalRegisters.Select(register => register.RegisterIdent).ToList();
                _finalRegisterList.Sort();

                // Read failures inside the loop are only logged, so readStatus is false mainly on
                // cancellation.
                readStatus = ReadRegistersSet(ref _finalRegisters, cancellationToken);
                
                // Copies each read-back byte array into the matching RecoveryRegisters item by
                // ident. A null read-back resets the item to null.
                if (RecoveryRegisters != null && _finalRegisters != null)
                {
                    foreach (var recReg in RecoveryRegisters)
                    {
                        foreach (var fReg in _finalRegisters.Where(finalReg => recReg.RegisterIdent.Equals(finalReg.RegisterIdent)))
                        {
                            if (fReg.ReadBackValue == null)
                            {
                                recReg.ReadBackValue = null;
                                continue;
                            }

                            recReg.ReadBackValue = new byte[fReg.ReadBackValue.Length];
                            for (var i = 0; i < fReg.ReadBackValue.Length; i++)
                                recReg.ReadBackValue[i] = fReg.ReadBackValue[i];
                        }
                    }
                }

                // Recorded even when the read was cancelled, so the id check alone does not prove
                // a complete read.
                _pcbIdFinalRegisterRead = _currentGenesis.PcbId;
            }
            catch (Exception e)
            {
                _currentGenesis.WriteLog("Copying read back data failed " + e.Message);
                readStatus = false;
            }

            return readStatus;
        }

        /// <summary>
        /// extracts all register from register list pyhsical meter (no db parameter programming list)
        /// </summary>
        /// <returns></returns>
        public bool InitialReadRegisters(CancellationToken cancellationToken)
        {
            // Reads every readable register once per meter. A repeat call for the same PCB id with
            // a filled list returns true without touching the meter.
            if (_currentGenesis == null) return false;

            if (_pcbIdInitialRegisterRead == _currentGenesis.PcbId && _initialRegisters.Count > 0) return true;

            // The id is stored before the build. If the build fails, the list stays empty, so the
            // next call reads again.
            _pcbIdInitialRegisterRead = _currentGenesis.PcbId;

            if (!BuildReadableRegisterDictionary(ref _initialRegisters)) return false;

            OnProcessUpdate?.Invoke(this, new ProcessExecEventArgs(Resources.StrReadRegister ?? "", 0, Resources.StrReadRegistersBeforeUpdate, null, StatusReturn.Undefined, null));


            _initialRegisterList.Clear();
            _initialRegisterList = _initialRegisters.Select(register => register.RegisterIdent).ToList();
            _initialRegisterList.Sort();
            return ReadRegistersSet(ref _initialRegisters, cancellationToken);
        }
        
        /// <summary>
        /// fills the _finalRegisters list to read all registers of a meter (used before and after register programming)
        /// 
        /// </summary>
        /// <returns></returns>
        public bool BuildReadableRegisterDictionary(ref List<RecoveryRegisterItem> registers)
        {
            // Clears the caller's list and refills it from the meter's definitions with registers
            // that have first and last versions, a static type value, a non-Rpc data type and
            // availability. Each must be readable at Lvl8 and not excluded from reading. The list
            // is sorted ordinally and the method returns whether any were found.
            if (_currentGenesis == null || registers == null) return false;

            registers.Clear();
            


            var meterRegisters = _currentGenesis.GetConfigRegistersDefinitions();

            foreach (var entry in meterRegisters.MeterRegisterDic
                .Where(r => r.Key.RegisterDetail
                        .Version.First.HasValue && 
                                r.Key.RegisterDetail.Version.Last.HasValue && 
                                r.Key.RestoreCapability.StaticTypeValue != null && 
                                r.Key.DataType != typeof(Rpc) && r.Key.IsAvailable
                            && (
                                r.Key.RegisterDetail.Privilege.Lvl8 == Access.ReadWrite ||
                                r.Key.RegisterDetail.Privilege.Lvl8 == Access.ReadOnly)
                            && _excludedFromReadParameters.All(regName => regName != r.Key.GetIdent())))
            {
                
                var name = entry.Key.GetIdent();

                // The dictionary value becomes the item's write value. The read-back stays null
                // until ReadRegistersSet fills it.
                registers.Add(new RecoveryRegisterItem(name, entry.Value, null));
            }

            registers.Sort((a, b) => string.Compare(a.RegisterIdent, b.RegisterIdent, StringComparison.Ordinal));

            // Refilled from _finalRegisterList as it stands before the caller updates that list.
            _readableRegisterList.Clear();
            _readableRegisterList.AddRange(_finalRegisterList);

            return registers.Count > 0;
        }

        /// <summary>
        /// used for grill tests only, calculates status
        /// </summary>
        /// <returns></returns>
        public bool ReadRegisters(CancellationToken cancellationToken)
        {
            // Overwrites _finalRegisters, like FinalReadRegisters, but copies nothing into
            // RecoveryRegisters and sets no PCB id.
            if (_currentGenesis == null) return false;

            if (!BuildReadableRegisterDictionary(ref _finalRegisters)) return false;

            OnProcessUpdate?.Invoke(this, new ProcessExecEventArgs(Resources.StrReadRegister ?? "", 0, Resources.StrReadRegistersBeforeUpdate, null, StatusReturn.Undefined, null));

            return ReadRegistersSet(ref _finalRegisters, cancellationToken);
        }

        /// <summary>
        /// used for initial comparison only, calculates status
        /// </summary>
        /// <returns></returns>
        public bool ReadPresetRegisters(List<RecoveryRegisterItem> recoveryRegisters, CancellationToken cancellationToken)
        {
            // Sets both PCB ids before reading, so a later CompareRegisters on the same list
            // passes its id check even without a WriteRegisters call.
            if (_currentGenesis == null || recoveryRegisters == null || recoveryRegisters.Count == 0) return false;

            _pcbIdWriteRegisters = _currentGenesis.PcbId;
            _pcbIdFinalRegisterRead = _currentGenesis.PcbId;

            // The list object is the caller's, so read-back values land directly in the caller's
            // items.
            return ReadRegistersSet(ref recoveryRegisters, cancellationToken);
        }
        
        /// <summary>
        /// Logs in again, reads each register by name in sorted order and stores a copy of the
        /// bytes in the matching item. It reports per-register progress and logs out at the end. A
        /// failed read only logs and moves on, so the item keeps its previous ReadBackValue and the
        /// result depends only on cancellation.
        /// </summary>
        private bool ReadRegistersSet(ref List<RecoveryRegisterItem> registers, CancellationToken cancellationToken)
        {
            if (_currentGenesis == null) return false;
            
            _actualRegisterCtr = 0;
            
            _currentGenesis.ReLogin();
            
            if (!_currentGenesis.IsLoggedOn) return false;

            var registerNames = registers.Select(register => register.RegisterIdent).ToList();
            registerNames.Sort();
          
            var totalReg = registerNames.Count > 0 ? registerNames.Count : 1;
            
            var meterRegisters = _currentGenesis.GetConfigRegistersDefinitions();
            
            foreach (var regName in registerNames)
            {
                _actualRegisterCtr++;

                // Looked up outside the try below, so an exception here leaves the loop and skips
                // the logout.
                var registerDefinition = meterRegisters.GetRegisterDefinitionByName(regName);
                var register = registers.FirstOrDefault(reg => reg.RegisterIdent.Equals(regName));
                var progress = (100d * _actualRegisterCtr / totalReg);

                try
                {
                    // Reads registerDefinition.DataSize bytes, passing 4 as the last argument. An
                    // exception is caught at the bottom of the loop and the next register is read.
                    var registerInfo = _currentGenesis.ReadRegister(regName, registerDefinition.DataSize, 4);

                    try
                    {
                        if (register != null && registerInfo != null)
                        {
                            // A fresh array is filled byte by byte, so the stored read-back does
                            // not share storage with the returned buffer.
                            register.ReadBackValue = new byte[registerInfo.Length];
                            for (var i = 0; i < registerInfo.Length; i++)
                                register.ReadBackValue[i] = registerInfo[i];
                        }
                    }
                    catch (Exception e)
                    {
                        _currentGenesis.WriteLog("Register value backup failed " + regName + "; " + e.Message);
                    }

                    // Shown when the read returned null or conversion failed.
                    var contentText = regName + " - ?";

                    try
                    {
                        if (registerInfo != null)
                        {
                            contentText = RegisterConverter.GetRegisterContentText(registerDefinition, registerInfo);
                        }
                    }
                    catch (Exception e)
                    {
                        _currentGenesis.WriteLog("Register value conversion failed " + regName + "; " + e.Message);
                    }
                    finally
                    {
                        var resultText = Resources.StrReadRegister + ": " + contentText + " ";
                        OnProcessUpdate?.Invoke(this, new ProcessExecEventArgs(Resources.StrReadRegister + $" {_actualRegisterCtr} / {totalReg}", progress, resultText, null, StatusReturn.Undefined, null));
                    }


                    // Cancellation is checked only after a register was read without an exception.
                    if (cancellationToken.IsCancellationRequested)  break;
                }
                catch(Exception e)
                {
                    _currentGenesis.WriteLog("Register value read access failed " + regName + "; " + e.Message);
                }
            }

            // Ends the session opened by ReLogin before the result is returned.
            _currentGenesis.Logout();
            return !cancellationToken.IsCancellationRequested;
        }
    }
}
