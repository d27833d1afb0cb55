// ReSharper disable ObjectCreationAsStatement
using Newtonsoft.Json;
using Octopus.Core.RelationalStorage;
using Octopus.Core.RelationalStorage.Converter;
using Octopus.Core.Security.MasterKey;
using Octopus.Migrator.ExportProcess;
using Octopus.Migrator.ImportProcess.SourceProviders;

namespace Octopus.Migrator
{
    /// <summary>
    /// Builds the Json.NET settings for reading and writing migration files. The export settings
    /// add ISO dates, round-tripped time zones, embedded type names and a type-renaming binder. A
    /// lighter set serves legacy backups. Both use the same converters, and those converters are
    /// built with the master-key encryption passed in.
    /// </summary>
    public class JsonSettings
    {
        public static JsonSerializerSettings ForExportedFiles(IMasterKeyEncryption encryption)
        {
            // TypeNameHandling.Auto writes $type only where the declared and runtime types differ.
            // The shared TypeConversionBinder resolves those names on read, so any conversion
            // registered on it applies to every settings object built here. Dates are parsed as
            // DateTimeOffset so stored offsets survive a round trip.
            return new JsonSerializerSettings
            {
                ContractResolver = new ExporterJsonContractResolver(encryption),
                Converters =
                {
                    new Newtonsoft.Json.Converters.VersionConverter(),
                    new MachineStatusConverter(),
                    new Newtonsoft.Json.Converters.StringEnumConverter(),
                    new PropertyValueConverter(encryption),
                    new VariableConverter(encryption)
                },
                DateFormatHandling = DateFormatHandling.IsoDateFormat,
                DateTimeZoneHandling = DateTimeZoneHandling.RoundtripKind,
                DateParseHandling = DateParseHandling.DateTimeOffset,
                TypeNameHandling = TypeNameHandling.Auto,
                TypeNameAssemblyFormat = System.Runtime.Serialization.Formatters.FormatterAssemblyStyle.Simple,
                Formatting = Newtonsoft.Json.Formatting.Indented,
                Binder = TypeConversionBinder.Instance
            };
        }

        /// <summary>
        /// The exported-files settings with the relational storage converters added, so documents
        /// are written and read the way the store serializes them; sensitive values use the
        /// export's encryption.
        /// </summary>
        public static JsonSerializerSettings ForExportedFiles(IMasterKeyEncryption encryption, IRelationalStorageSerializationConvertersRegistry convertersRegistry)
        {
            var settings = ForExportedFiles(encryption);
            // Changes the settings object just built rather than a copy, so the registry's
            // additions sit on top of the base export settings.
            convertersRegistry.AddRelationalStorageSerializerSettings(settings, encryption);
            return settings;
        }

        /// <summary>
        /// Uses LegacyContractResolver and the same five converters but leaves dates, type names
        /// and formatting at Json.NET defaults, so $type names are not read and
        /// TypeConversionBinder plays no part.
        /// </summary>
        public static JsonSerializerSettings ForLegacyBackups(IMasterKeyEncryption encryption)
        {
            return new JsonSerializerSettings
            {
                ContractResolver = new LegacyContractResolver(encryption),
                Converters =
                {
                    new Newtonsoft.Json.Converters.VersionConverter(),
                    new MachineStatusConverter(),
                    new Newtonsoft.Json.Converters.StringEnumConverter(),
                    new PropertyValueConverter(encryption),
                    new VariableConverter(encryption)
                }
            };
        }
    }
}
