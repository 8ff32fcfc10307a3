/*
 * A Json.NET converter for enums and nullable enums. It writes a member as the text of its
 * EnumDescription attribute, or as its name where the member has none, and reads back a string
 * that matches either form; for example, MeterSize.US1_5 travels as "5/8".
 */
using System;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;

namespace Jaltelio.Common.Hardware.WaterMeter.Genesis.GenesisCore.Utils
{
    /// <summary>
    /// Writes an enum member as its EnumDescription (its name where it has none) and reads it back
    /// from either.
    /// </summary>
    public class EnumConverterWithDescription : JsonConverter
    {
        #region Public Functions

        public override bool CanConvert(Type objectType)
        {
            return (Nullable.GetUnderlyingType(objectType) ?? objectType).IsEnum;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // A combined or undefined value names no field, so GetField gives null and the plain
            // ToString text is written instead.
            var field = value.GetType().GetField(value.ToString());
            writer.WriteValue(field?.GetCustomAttribute<EnumDescriptionAttribute>()?.Description ?? value.ToString());
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
            {
                return null;
            }

            var enumType = Nullable.GetUnderlyingType(objectType) ?? objectType;
            var text = reader.Value.ToString();
            // The first field in declaration order whose description or name equals the text wins,
            // and text that matches nothing throws.
            var field = enumType.GetFields(BindingFlags.Public | BindingFlags.Static).FirstOrDefault(f =>
                f.GetCustomAttribute<EnumDescriptionAttribute>()?.Description == text || f.Name == text);

            if (field == null)
            {
                throw new JsonSerializationException("Unknown " + enumType.Name + " " + text);
            }

            return field.GetValue(null);
        }

        #endregion
    }
}
