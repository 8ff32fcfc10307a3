using System;

namespace Jaltelio.Common.Hardware.WaterMeter.Genesis.GenesisCore.Utils
{
    /// <summary>
    /// The text that stands for an enum member in JSON.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class EnumDescriptionAttribute : Attribute
    {
        public EnumDescriptionAttribute(string description)
        {
            Description = description;
        }

        public string Description { get; }
    }
}
