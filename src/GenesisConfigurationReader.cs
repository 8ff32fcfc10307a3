/*
 * Turns a configuration JSON document, an object keyed by application name, into application
 * definitions, register definitions and optical interface firmware data. BuildRegisterList does
 * the work. The path constructor calls it after reading the file, or a caller can pass it JSON
 * text directly. GetType and GetSize map each register detail's type name to a .NET type and a
 * byte size. AccessConverter is plugged into the shared serializer settings for Access values.
 * Results pile up in the public lists and InterfaceInfo, which are not cleared here, so a second
 * call appends to them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.Applications;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.Registers;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.Registers.DataTypes;
using Jaltelio.Common.Hardware.WaterMeter.Genesis.Registers.Json;
using Jaltelio.Common.Hardware.WaterMeter.WaterMeterRegisters;

namespace Jaltelio.Common.Hardware.WaterMeter.Genesis.GenesisCore
{
    public class GenesisConfigurationReader
    {
        #region Variables

        /// <summary>
        /// Every deserialization in this class uses these settings. Ignore makes properties such as
        /// $type plain data instead of Json.NET metadata. DateParseHandling.None keeps date-like
        /// strings as strings unless the target member is a DateTime. In that case the ISO
        /// converter reads it and treats a time without an offset as UTC.
        /// </summary>
        private static readonly JsonSerializerSettings SerializerSettings =
            new JsonSerializerSettings
            {
                MetadataPropertyHandling = MetadataPropertyHandling.Ignore,
                DateParseHandling = DateParseHandling.None,
                Converters =
                {
                    AccessConverter.Singleton,
                    new Newtonsoft.Json.Converters.IsoDateTimeConverter {DateTimeStyles = System.Globalization.DateTimeStyles.AssumeUniversal}
                }
            };

        #endregion

        #region Properties
        /// <summary>
        /// Holds one RegisterDefinition per register detail, so a register with several details
        /// yields several entries that share its name and RegAddressInApp.
        /// </summary>
        public List<IRegister> ConfigRegistersDefinitions { get; } = new List<IRegister>();

        /// <summary>
        /// Gets one entry for each application key other than OPTICALINTERFACE, added even when
        /// that application has no registers.
        /// </summary>
        public List<ApplicationDefinition> ConfigApplicationDefinitions { get; } = new List<ApplicationDefinition>();

        /// <summary>
        /// Filled only from an OPTICALINTERFACE entry; when the JSON has none, it keeps its initial
        /// state.
        /// </summary>
        public readonly InterfaceInfo InterfaceInfo = new InterfaceInfo();

        #endregion

        #region Constructor

        public GenesisConfigurationReader()
        {
        }

        /// <summary>
        /// Reads the whole file as text and parses it at once, so the lists are filled when
        /// construction ends; a null, empty or missing path throws ApplicationException before
        /// anything is read.
        /// </summary>
        public GenesisConfigurationReader(string configFilePath)
        {
            if (string.IsNullOrEmpty(configFilePath))
            {
                throw new ApplicationException("JsonFileRegisterReader needs at least one file path");
            }

            if (!File.Exists(configFilePath))
            {
                throw new ApplicationException(" " + configFilePath + " doesn't exists");
            }

            BuildRegisterList(File.ReadAllText(configFilePath));
        }

        #endregion

        #region Public Functions

        /// <summary>
        /// Walks the top-level entries in the deserialized dictionary's order. For each entry, Id
        /// becomes the application address and Version.Last its version, so every entry needs a
        /// non-null Version. If a later entry throws, for example on an unknown register type,
        /// earlier entries have already been appended.
        /// </summary>
        public void BuildRegisterList(string configurationJson)
        {
            IDictionary<string, AppSection> file;
            try
            {
                // Null JSON becomes an empty dictionary; invalid JSON throws, so a bad file is not
                // taken for one without definitions.
                file = JsonConvert.DeserializeObject<IDictionary<string, AppSection>>(configurationJson, SerializerSettings) ?? new Dictionary<string, AppSection>();    //just to be sure to have an empty dictionary
            }
            catch (Exception e)
            {
                // Every parse failure is wrapped in ApplicationException, which keeps the parser's
                // message and holds the original exception as its inner exception.
                throw new ApplicationException("Configuration JSON could not be read; " + e.Message, e);
            }

            foreach (var jsonEntry in file)
            {
                var appAddress = jsonEntry.Value.Id;
                var appName = jsonEntry.Key;
                var appVersion = jsonEntry.Value.Version.Last;


                // string.Equals here is ordinal and case-sensitive, so only the exact upper-case
                // key is treated as the interface entry; every other key is handled as an
                // application.
                if (appName.Equals("OPTICALINTERFACE"))
                {
                    var builds = jsonEntry.Value.Builds;

                    // Both builds are looked up by key, and emea firmware versions go into the
                    // list before na ones.
                    var emea = builds["emea"];
                    var na = builds["na"];

                    // A new list is assigned, so versions from an earlier interface entry or call
                    // are replaced, not merged; duplicates between the two builds are kept.
                    InterfaceInfo.SupportedFwVersions = new List<string>();
                    foreach (var build in emea)
                    {
                        InterfaceInfo.SupportedFwVersions.Add(build.FW);
                    }

                    foreach (var build in na)
                    {
                        InterfaceInfo.SupportedFwVersions.Add(build.FW);
                    }

                    InterfaceInfo.InterfaceVersion =
                        GenesisMeter.BuildFwVersionStringFromDec(appVersion);
                }
                else
                {
                    ConfigApplicationDefinitions.Add(new ApplicationDefinition
                    {
                        AppId = appAddress, AppName = appName, AppVersion = appVersion
                    });

                    var appSection = jsonEntry.Value;
                    var registers = appSection.Registers;

                    // An application without Registers keeps its ApplicationDefinition but adds no
                    // registers; null register values and null Details are skipped the same way.
                    if (registers == null)
                    {
                        continue;
                    }

                    foreach (var jsonRegister in registers)
                    {
                        var rawRegister = jsonRegister.Value;
                        if (rawRegister == null)
                        {
                            continue;
                        }

                        var details = rawRegister.Details;

                        if (details == null)
                        {
                            continue;
                        }

                        var regAddress = rawRegister.Id;

                        foreach (var rawRegisterDetail in details)
                        {
                            var values = rawRegisterDetail.Values;
                            // Default, Maximum and Minimum keep a value only if it is a boxed
                            // long; a value of another type, such as a double, or a missing Values
                            // object gives null. The type name is parsed twice, by GetType and
                            // GetSize, and either call may throw.
                            ConfigRegistersDefinitions.Add(new RegisterDefinition
                            {
                                AppAddress = appAddress,
                                AppName = appName,
                                DataType = GetType(rawRegisterDetail.Type),
                                DataSize = GetSize(rawRegisterDetail.Type),
                                Default = values?.Default as long?,
                                IsAvailable = false,
                                Maximum = values?.Maximum as long?,
                                Minimum = values?.Minimum as long?,
                                RegAddressInApp = regAddress,
                                RegisterDetail = rawRegisterDetail,
                                RegisterName = jsonRegister.Key,
                                RestoreCapability = new StaticType(rawRegisterDetail.StaticType),
                            });
                        }
                    }
                }
            }
        }

        #endregion

        #region Private Functions

        /// <summary>
        /// Matches after ToLower, so case is ignored and Type must be non-null. A name containing
        /// both uint and _t that is not one of the four fixed widths maps to ByteArray, e.g.
        /// uint24_t. A name with uint but no _t falls through to the second switch and throws.
        /// </summary>
        private static Type GetType(string value)
        {
            var lowerValue = value.ToLower();

            if (lowerValue.Contains("uint") && lowerValue.Contains("_t"))
            {
                switch (lowerValue)
                {
                    case "uint8_t":
                        return typeof(byte);
                    case "uint16_t":
                        return typeof(ushort);
                    case "uint32_t":
                        return typeof(uint);
                    case "uint64_t":
                        return typeof(ulong);
                    default:
                        return typeof(ByteArray);
                }
            }

            switch (lowerValue)
            {
                case "bool_t":
                    return typeof(bool);
                case "int8_t":
                    return typeof(sbyte);
                case "int16_t":
                    return typeof(short);
                case "int32_t":
                    return typeof(int);
                case "int64_t":
                    return typeof(long);
                case "string":
                    return typeof(string);
                case "rpc":
                    return typeof(Rpc);
                case "time_t":
                    return typeof(TimeT);
                case "status_t":
                    return typeof(StatusT);
                case "enum8":
                    return typeof(Enum8);
                default:
                    throw new Exception("Data type " + value + " in unknown!");
            }
        }

        /// <summary>
        /// Gives the byte size that matches GetType's mapping. For other uint…_t names the digits
        /// are collected and divided by 8 with integer division: uint24_t gives 3 and uint12_t
        /// gives 1. uint_t has no digits, so TryParse fails and the exception below is thrown.
        /// </summary>
        private static int GetSize(string value)
        {
            var lowerValue = value.ToLower();

            if (lowerValue.Contains("uint") && lowerValue.Contains("_t"))
            {
                switch (lowerValue)
                {
                    case "uint8_t":
                        return 1;
                    case "uint16_t":
                        return 2;
                    case "uint32_t":
                        return 4;
                    case "uint64_t":
                        return 8;
                    default:

                        var sizeStr = Regex.Replace(lowerValue, "[^0-9]", string.Empty);
                        if (int.TryParse(sizeStr, out var sizeInt))
                            return sizeInt / 8;

                        break;
                }

                throw new Exception("Data size " + lowerValue + " cannot be converted!");
            }

            switch (lowerValue)
            {
                case "bool_t":
                    return 1;
                case "int8_t":
                    return 1;
                case "int16_t":
                    return 2;
                case "int32_t":
                    return 4;
                case "int64_t":
                    return 8;
                case "string":
                    return 24;
                case "rpc":
                    return 4;
                case "time_t":
                    return 4;
                case "status_t":
                    return 4;
                case "enum8":
                    return 1;
                default:
                    throw new Exception("Data type " + value + " in unknown!");
            }
        }

        #endregion
    }

    /// <summary>
    /// Reads Access values from JSON strings without regard to case and writes them back as enum
    /// names; SerializerSettings registers it through Singleton.
    /// </summary>
    public class AccessConverter : JsonConverter
    {
        public static readonly AccessConverter Singleton = new AccessConverter();

        public override bool CanConvert(Type t) => t == typeof(Access) || t == typeof(Access?);

        public override object ReadJson(JsonReader reader, Type t, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
            {
                return null;
            }

            var value = serializer.Deserialize<string>(reader);

            // Enum.TryParse also accepts numeric text, so "2" becomes (Access)2 even without a
            // matching name; text that parses neither way becomes Access.Ro instead of failing.
            return Enum.TryParse(value, true, out Access lvl) ? lvl : Access.Ro;
        }

        public override void WriteJson(JsonWriter writer, object untypedValue, JsonSerializer serializer)
        {
            // Writes the enum name; any value that is not an Access throws.
            if (untypedValue is Access value)
            {
                writer.WriteValue(value.ToString());
                return;
            }

            throw new Exception("Cannot marshal type Lvl");
        }
    }
}
