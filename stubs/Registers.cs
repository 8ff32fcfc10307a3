// Working replacement for the maker's register library (definitions, data types, the
// configuration model), which can't be had here.
using System;
using System.Collections.Generic;
using System.Linq;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.Registers.Json;
using Jaltelio.Common.Hardware.WaterMeter.WaterMeterRegisters;

namespace Jaltelio.Common.Hardware.WaterMeter.Genesis.Registers
{
    /// <summary> Who may read and write a register. </summary>
    public enum Access
    {
        Ro,
        ReadOnly,
        WriteOnly,
        ReadWrite
    }

    /// <summary> A register that the configuration defines. </summary>
    public interface IRegister
    {
        string GetIdent();
    }

    /// <summary> One register detail of the configuration, at its application and address. </summary>
    public class RegisterDefinition : IRegister
    {
        public int AppAddress { get; set; }

        public string AppName { get; set; }

        public Type DataType { get; set; }

        public int DataSize { get; set; }

        public long? Default { get; set; }

        public long? Minimum { get; set; }

        public long? Maximum { get; set; }

        public bool IsAvailable { get; set; }

        public int RegAddressInApp { get; set; }

        public RegisterDetail RegisterDetail { get; set; }

        public string RegisterName { get; set; }

        public StaticType RestoreCapability { get; set; }

        /// <summary> "APP_Name". </summary>
        public string GetIdent()
        {
            return AppName + "_" + RegisterName;
        }
    }

    /// <summary> The register definitions of a meter, each with its default value. </summary>
    public class MeterRegisters
    {
        public MeterRegisters(IEnumerable<IRegister> definitions)
        {
            MeterRegisterDic = definitions.OfType<RegisterDefinition>().ToDictionary(d => d, DefaultValue);
        }

        /// <summary> Definition -> its default value as bytes of DataSize. </summary>
        public Dictionary<RegisterDefinition, byte[]> MeterRegisterDic { get; }

        /// <summary> The definition with that ident, an available one first; throws where none has it. </summary>
        public RegisterDefinition GetRegisterDefinitionByName(string ident)
        {
            return MeterRegisterDic.Keys.Where(d => d.GetIdent() == ident).OrderBy(d => !d.IsAvailable).FirstOrDefault()
                   ?? throw new KeyNotFoundException("Register " + ident + " is not defined");
        }

        private static byte[] DefaultValue(RegisterDefinition definition)
        {
            var value = new byte[definition.DataSize];
            var defaultValue = RegisterConverter.ValueToByteArray(definition.Default ?? 0);
            Array.Copy(defaultValue, value, Math.Min(value.Length, defaultValue.Length));
            return value;
        }
    }

    /// <summary> A register to write, with what was read back from the meter. </summary>
    public class RecoveryRegisterItem
    {
        public RecoveryRegisterItem(string registerIdent, byte[] writeValue, byte[] readBackValue)
        {
            RegisterIdent = registerIdent;
            WriteValue = writeValue;
            ReadBackValue = readBackValue;
        }

        public string RegisterIdent { get; set; }

        public byte[] WriteValue { get; set; }

        public byte[] ReadBackValue { get; set; }
    }
}

namespace Jaltelio.Common.Hardware.WaterMeter.Genesis.Registers.DataTypes
{
    /// <summary> Type marker: raw bytes of any width. </summary>
    public class ByteArray
    {
    }

    /// <summary> Type marker: a remote procedure call register. </summary>
    public class Rpc
    {
    }

    /// <summary> Type marker: seconds as uint32. </summary>
    public class TimeT
    {
    }

    /// <summary> Type marker: a status word as uint32. </summary>
    public class StatusT
    {
    }

    /// <summary> Type marker: an enumeration in one byte. </summary>
    public class Enum8
    {
    }
}

namespace Jaltelio.Common.Hardware.WaterMeter.Genesis.Registers.Json
{
    /// <summary> One application section of the configuration file. </summary>
    public class AppSection
    {
        public int Id { get; set; }

        public VersionRange Version { get; set; }

        public Dictionary<string, List<Build>> Builds { get; set; }

        public Dictionary<string, RegisterEntry> Registers { get; set; }
    }

    public class VersionRange
    {
        public long? First { get; set; }

        public long? Last { get; set; }
    }

    public class Build
    {
        public string FW { get; set; }
    }

    public class RegisterEntry
    {
        public int Id { get; set; }

        public List<RegisterDetail> Details { get; set; }
    }

    public class RegisterDetail
    {
        public string Type { get; set; }

        public RegisterValues Values { get; set; }

        public string StaticType { get; set; }

        public Privilege Privilege { get; set; }

        public VersionRange Version { get; set; }
    }

    public class RegisterValues
    {
        public object Default { get; set; }

        public object Minimum { get; set; }

        public object Maximum { get; set; }
    }

    public class Privilege
    {
        public Access Lvl8 { get; set; }
    }
}
