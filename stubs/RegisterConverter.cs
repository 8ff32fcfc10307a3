// Working replacement for the maker's register conversions and range check.
using System;
using System.Buffers.Binary;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Jaltelio.Common.CommonCore.Consts;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.Registers.DataTypes;

namespace Jaltelio.Common.Hardware.WaterMeter.Genesis.Registers
{
    /// <summary> Register bytes (little-endian) to values and back. </summary>
    public static class RegisterConverter
    {
        #region Public Functions

        /// <summary> The value that the bytes hold; short arrays are zero-padded. </summary>
        public static T ByteArrayToValue<T>(byte[] value)
        {
            return (T)ToValue(Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T), value);
        }

        /// <summary> The bytes of a value: numbers little-endian in their own width, text as ASCII; null for null. </summary>
        public static byte[] ValueToByteArray<T>(T value)
        {
            object boxed = value;
            switch (boxed)
            {
                case null:
                    return null;
                case byte[] bytes:
                    return bytes;
                case string text:
                    return Encoding.ASCII.GetBytes(text);
                case bool flag:
                    return new[] { (byte)(flag ? 1 : 0) };
                case Enum _:
                    boxed = Convert.ChangeType(boxed, Enum.GetUnderlyingType(boxed.GetType()));
                    break;
            }

            var raw = new byte[8];
            BinaryPrimitives.WriteUInt64LittleEndian(raw, boxed is ulong big ? big : unchecked((ulong)Convert.ToInt64(boxed)));
            return raw.Take(Marshal.SizeOf(boxed.GetType())).ToArray();
        }

        /// <summary> "APP_Name = value", the value as the register's type reads it. </summary>
        public static string GetRegisterContentText(RegisterDefinition definition, byte[] value)
        {
            var type = ValueType(definition.DataType);
            var text = type == null ? Convert.ToHexString(value) : ToValue(type, value).ToString();
            return definition.GetIdent() + " = " + text;
        }

        /// <summary> The bytes as hex, or the text of a string register unless forceBytes. </summary>
        public static string GetRegisterRawText(RegisterDefinition definition, byte[] value, bool forceBytes)
        {
            if (value == null)
            {
                return "";
            }

            return definition.DataType == typeof(string) && !forceBytes ? (string)ToValue(typeof(string), value) : Convert.ToHexString(value);
        }

        #endregion

        #region Internal Functions

        /// <summary> The .NET type that a register's data type reads as; null for raw bytes. </summary>
        internal static Type ValueType(Type dataType)
        {
            if (dataType == typeof(Enum8))
            {
                return typeof(byte);
            }

            if (dataType == typeof(TimeT) || dataType == typeof(StatusT))
            {
                return typeof(uint);
            }

            return dataType.IsPrimitive || dataType == typeof(string) ? dataType : null;
        }

        internal static object ToValue(Type type, byte[] value)
        {
            if (type == typeof(string))
            {
                return Encoding.ASCII.GetString(value.TakeWhile(b => b != 0).ToArray());
            }

            var raw = new byte[8];
            Array.Copy(value, raw, Math.Min(value.Length, raw.Length));
            var number = BinaryPrimitives.ReadUInt64LittleEndian(raw);
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Boolean:
                    return number != 0;
                case TypeCode.Byte:
                    return (byte)number;
                case TypeCode.SByte:
                    return (sbyte)number;
                case TypeCode.Int16:
                    return (short)number;
                case TypeCode.UInt16:
                    return (ushort)number;
                case TypeCode.Int32:
                    return (int)number;
                case TypeCode.UInt32:
                    return (uint)number;
                case TypeCode.Int64:
                    return (long)number;
                case TypeCode.UInt64:
                    return number;
                default:
                    throw new NotSupportedException("Cannot read a register as " + type.Name);
            }
        }

        #endregion
    }

    /// <summary> Checks a value against its register definition. </summary>
    public static class RegisterCheck
    {
        /// <summary> Length within DataSize, value within Minimum..Maximum, and the default too when asked. </summary>
        public static StatusReturn CheckRange(RegisterDefinition definition, byte[] value, out string message, bool checkDefault)
        {
            message = null;
            if (value == null || value.Length > definition.DataSize)
            {
                message = $"{definition.GetIdent()}: {value?.Length ?? 0} bytes do not fit in {definition.DataSize}";
                return StatusReturn.Failure;
            }

            var type = RegisterConverter.ValueType(definition.DataType);
            if (type == null || type == typeof(string))
            {
                return StatusReturn.Success;
            }

            var number = Convert.ToDecimal(RegisterConverter.ToValue(type, value));
            if (!InRange(definition, number))
            {
                message = $"{definition.GetIdent()}: {number} is outside {definition.Minimum}..{definition.Maximum}";
                return StatusReturn.Failure;
            }

            if (checkDefault && definition.Default.HasValue && !InRange(definition, definition.Default.Value))
            {
                message = $"{definition.GetIdent()}: default {definition.Default} is outside {definition.Minimum}..{definition.Maximum}";
                return StatusReturn.Failure;
            }

            return StatusReturn.Success;
        }

        private static bool InRange(RegisterDefinition definition, decimal number)
        {
            return (!definition.Minimum.HasValue || number >= definition.Minimum) && (!definition.Maximum.HasValue || number <= definition.Maximum);
        }
    }
}
