/*
 * Applies fixed date and type-name options to the given serializer settings, then has the registry
 * add its converters. It attaches a trace writer only when a feature toggle is on.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Octopus.CoreUtilities;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Security.MasterKey;


namespace Octopus.Core.RelationalStorage
{
    public class RelationalStorageSerializerSettingsInitializer : IRelationalStorageSerializerSettingsInitializer
    {
        readonly IRelationalStorageSerializationConvertersRegistry relationalStorageSerializationConvertersRegistry;
        readonly TypesInDatabaseObservabilityFeatureToggle typesInDatabaseObservabilityFeatureToggle;
        /// <summary>
        /// Lazy, so the trace writer is constructed only if the toggle is enabled when Initialize
        /// runs.
        /// </summary>
        readonly Lazy<ITraceWriter> typeSniffingTraceWriter;

        public RelationalStorageSerializerSettingsInitializer(
            IRelationalStorageSerializationConvertersRegistry relationalStorageSerializationConvertersRegistry,
            TypesInDatabaseObservabilityFeatureToggle typesInDatabaseObservabilityFeatureToggle,
            Lazy<ITraceWriter> typeSniffingTraceWriter)
        {
            this.relationalStorageSerializationConvertersRegistry = relationalStorageSerializationConvertersRegistry;
            this.typesInDatabaseObservabilityFeatureToggle = typesInDatabaseObservabilityFeatureToggle;
            this.typeSniffingTraceWriter = typeSniffingTraceWriter;
        }

        public void Initialize(JsonSerializerSettings jsonSettings, IMasterKeyEncryption encryption)
        {
            jsonSettings.DateFormatHandling = DateFormatHandling.IsoDateFormat;
            // RoundtripKind keeps each DateTime's Kind, so UTC values read back as UTC and
            // unspecified values stay unspecified.
            jsonSettings.DateTimeZoneHandling = DateTimeZoneHandling.RoundtripKind;
            // Auto writes a $type property only where the runtime type differs from the declared
            // type, which lets polymorphic members deserialize to their concrete class.
            jsonSettings.TypeNameHandling = TypeNameHandling.Auto;
            // Simple leaves the version, culture and public key out of the assembly name written
            // in $type.
            jsonSettings.TypeNameAssemblyFormatHandling = TypeNameAssemblyFormatHandling.Simple;
            
            relationalStorageSerializationConvertersRegistry.AddRelationalStorageSerializerSettings(jsonSettings, encryption);
            if (typesInDatabaseObservabilityFeatureToggle.IsEnabled)
            {
                jsonSettings.TraceWriter = typeSniffingTraceWriter.Value;
            }
        }
    }
}
