/*
 * Measures the quality of a meter's streaming output. Raw records from the port are collected as
 * strings, optionally until a given number of them have decoded, and QualityResult then summarises
 * them. QualityResult decodes each line on its own and sorts it into transport errors, records
 * without validation errors and counts per calibration validation code. It also compares the line
 * count with what the sample rate and elapsed time predict.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using Jaltelio.Common.CommonCore.Configuration;
using Jaltelio.Common.Hardware.Interfaces.Ports.PortCore.EventArguments;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.DataPackages.MeasurementRecords;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.GenesisCore.Properties;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.Protocols.StreamingProtocol;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.Registers;
using Jaltelio.Common.Logic.SoftwareAccessHelper;
using Jaltelio.Common.Utils.ByteArrayStyle;
using Jaltelio.Common.Utils.ProcessExec;
using Jaltelio.Common.Utils.ProcessExec.EventArguments;
// ReSharper disable CompareOfFloatsByEqualityOperator

namespace Jaltelio.Common.Hardware.WaterMeter.Genesis.GenesisCore
{
    public partial class GenesisMeterStreamingQuality : GenesisMeter
    {
        public class QualityResult
        {
            public readonly int TotalLinesCount;
            public readonly int TotalDecodedCount;
            public readonly int TotalTransportErrorCount;
            public readonly int TotalValidationWithoutErrorsCount;
            public readonly int ExpectedLinesCount;
            public readonly TimeSpan TotalTime;
            public readonly Dictionary<ushort, int> ErrorOccurredCounter;

            /// <summary>
            /// Each line gets a new StreamingDecoder, so no decoder state carries over between
            /// lines. ExpectedLinesCount rounds seconds times rate; for example, 2.5 s at 100 Hz
            /// gives 250. collectedRecords must be non-null.
            /// </summary>
            public QualityResult(List<string> collectedRecords, TimeSpan ts, int sampleRateHz)
            {
                TotalLinesCount = collectedRecords.Count;
                TotalTime = ts;
                ExpectedLinesCount = (int) Math.Round(ts.TotalSeconds * sampleRateHz, 0);

                ErrorOccurredCounter = new Dictionary<ushort, int>();

                foreach (var line in collectedRecords)
                {
                    var sd = new StreamingDecoder(false);
                    if (!sd.DecodeMsg(line))
                    {
                        TotalTransportErrorCount++;
                        continue;
                    }

                    TotalDecodedCount++;

                    var calib = sd.DataCalib;
                    var flow = sd.DataFlowTest;
                    var bend = sd.DataBendDetectTest;

                    // Flow-test and bend-detect records count as error-free whatever they contain.
                    // The checks run in this order, so a line with flow data is never checked for
                    // calibration validation. Decoded lines with none of the three data kinds fall
                    // into no counter.
                    if (flow != null)
                    {
                        TotalValidationWithoutErrorsCount++;
                    }
                    else if (bend != null)
                    {
                        TotalValidationWithoutErrorsCount++;
                    }
                    else if (calib != null)
                    {
                        if (calib.Validation == 0)
                            TotalValidationWithoutErrorsCount++;
                        else
                        {
                            // Keyed by the non-zero validation code; two lines with code 4 give
                            // the entry 4 → 2.
                            if (ErrorOccurredCounter.ContainsKey(calib.Validation))
                                ErrorOccurredCounter[calib.Validation] += 1;
                            else
                                ErrorOccurredCounter.Add(calib.Validation, 1);
                        }
                    }
                }
            }

            /// <summary>
            /// Gives an empty result with every count zero, for use before any check has run.
            /// </summary>
            public QualityResult()
            {
                TotalLinesCount = 0;
                TotalTime = TimeSpan.Zero;
                ErrorOccurredCounter = new Dictionary<ushort, int>();
            }
        }

        #region Variables

        public QualityResult LastQualityResult;

        private StreamingDecoder _sd;
        public bool IsRunning;

        #endregion Variables

        #region Events

        DateTimeOffset? _startTime;
        DateTimeOffset? _stopTime;

        List<string> _collectedRecords;
        private int? _tillDecodedCount;

        /// <summary>
        /// Every record is stored, but only records that the shared _sd decodes reduce
        /// _tillDecodedCount. When the count reaches zero, the run is marked stopped and the result
        /// of StopStreamingQualityCheck is kept. With _tillDecodedCount null, records are only
        /// collected. _collectedRecords must be set before records arrive.
        /// </summary>
        private void GenesisMeterStreamingQuality_OnRawRecordReceived(object sender, BasePortDataEventArgs e)
        {
            _collectedRecords.Add(e.GetData().ToString());

            if (_tillDecodedCount != null)
            {
                if (_sd.DecodeMsg(e.GetData().ToString()))
                {
                    _tillDecodedCount--;
                    if (_tillDecodedCount <= 0)
                    {
                        IsRunning = false;
                        LastQualityResult = StopStreamingQualityCheck(10);
                    }
                }
            }
        }

        #endregion Events
    }
}
