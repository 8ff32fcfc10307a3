/*
 * Flags enum of alarm bits, where each value is one distinct bit, so several alarms combine in one
 * int with bitwise OR.
 */
using System;

namespace Jaltelio.Common.Hardware.WaterMeter.Genesis.GenesisCore.Consts
{
    /// <summary>
    /// List of alarms in Genesis water meter.
    /// </summary>
    [Flags]
    public enum Alarm
    {
        REBOOT = 1,

        LOW_BATTERY = 2,

        EMPTY_PIPE = 0x10,

        REVERSE_FLOW = 0x40,

        SUSPECT_LEAK = 0x80,

        BROKEN_PIPE = 0x100,

        LOW_PRESSURE = 0x200,

        HIGH_PRESSURE = 0x400,

        LOW_TEMPERATURE = 0x800,

        HIGH_TEMPERATURE = 0x1000,

        RADIO_ERROR = 0x2000,

        METROLOGY_PARAMS = 0x4000,

        METROLOGY_MEASURE = 0x8000,

        /// <summary>
        /// int.MaxValue sets bits 0 through 30, which covers every alarm above but not the sign
        /// bit.
        /// </summary>
        ALL = int.MaxValue

    }
}
