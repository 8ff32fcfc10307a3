using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.GenesisCore.Utils;

namespace Jaltelio.Common.Hardware.WaterMeter.Genesis.GenesisCore.Consts
{/// <summary>
    /// 水表尺寸
    /// </summary>
    [JsonConverter(typeof(EnumConverterWithDescription))]
    public enum MeterSize
    {/// <summary>
        /// DN40
        /// </summary>
        [EnumDescription("DN40")]
        DN40 = 0x00,

        /// <summary>
        /// DN50
        /// </summary>
        [EnumDescription("DN50")]
        DN50 = 0x01,
        /// <summary>
        /// DN65
        /// </summary>
        [EnumDescription("DN65")]
        DN65 = 0x02,
        /// <summary>
        /// DN80
        /// </summary>
        [EnumDescription("DN80")]
        DN80 = 0x03,
        /// <summary>
        /// DN100
        /// </summary>
        [EnumDescription("DN100")]
        DN100 = 0x04,
        /// <summary>
        /// DN125
        /// </summary>
        [EnumDescription("DN125")]
        DN125 = 0x05,
        /// <summary>
        /// DN150
        /// </summary>
        [EnumDescription("DN150")]
        DN150 = 0x06,
        /// <summary>
        /// DN200
        /// </summary>
        [EnumDescription("DN200")]
        DN200 = 0x07,
        /// <summary>
        /// DN250
        /// </summary>
        [EnumDescription("DN250")]
        DN250 = 0x08,
        /// <summary>
        /// DN300
        /// </summary>
        [EnumDescription("DN300")]
        DN300 = 0x09,

        /// <summary>
        /// US5/8
        /// </summary>
        [EnumDescription("5/8")]
        US1_5 = 0x0A,
        /// <summary>
        /// US3/4
        /// </summary>
        [EnumDescription("3/4")]
        US2 = 0x0B,
        /// <summary>
        /// US1
        /// </summary>
        [EnumDescription("1")]
        US3 = 0x0C,
        /// <summary>
        /// US1.5
        /// </summary>
        [EnumDescription("1.5")]
        US4 = 0x0D,
        /// <summary>
        /// US2
        /// </summary>
        [EnumDescription("2")]
        US6 = 0x0E,
        /// <summary>
        /// US3
        /// </summary>
        [EnumDescription("3")]
        US8 = 0x0F,
        /// <summary>
        /// US4
        /// </summary>
        [EnumDescription("4")]
        US10 = 0x10,

        /// <summary>
        /// US6
        /// </summary>
        [EnumDescription("6")]
        US12 = 0x11,

        /// <summary>
        /// 未知
        /// </summary>
        [EnumDescription("未知")]
        DNMAX = 0x12,

        /// <summary>
        /// NAN
        /// </summary>
        NAN = 0x13
    }
}
