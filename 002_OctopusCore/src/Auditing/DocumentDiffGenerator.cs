/*
 * Serializes documents to JObjects and turns a before/after pair into a list of JSON Patch
 * operations for the audit trail. SerializeDocument builds the snapshots with a serializer that
 * the settings initializer configures together with a salted EventStoreHashCalculator.
 * GenerateDiff compares two of those snapshots. Setting a salt rebuilds the serializer, so the new
 * salt only applies to documents serialized after SetSalt.
 */
using System.Linq;
using JsonDiffPatchDotNet;
using JsonDiffPatchDotNet.Formatters.JsonPatch;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using Octopus.Core.Model;
using Octopus.Core.Model.Events;
using Octopus.Core.Persistence;
using Octopus.Core.Serialization.AuditModel;
using Operation = JsonDiffPatchDotNet.Formatters.JsonPatch.Operation;

namespace Octopus.Core.Auditing
{
    public class DocumentDiffGenerator : IDocumentDiffGenerator
    {
        /// <summary>
        /// In Simple mode a changed string is recorded as the replacement of the whole value, not
        /// as a text diff.
        /// </summary>
        private static readonly JsonDiffPatch JsonDiffer = new JsonDiffPatch(new Options { TextDiff = TextDiffMode.Simple });
        private static readonly JsonDeltaFormatter PatchFormatter = new JsonDeltaFormatter();
        /// <summary>
        /// Leaves null and default-valued members out of the patch operations so each operation
        /// carries only the fields that are set.
        /// </summary>
        private static readonly JsonSerializer PatchSerializer = new JsonSerializer { Formatting = Formatting.None, DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore };

        private readonly Octopus.Core.RelationalStorage.IRelationalStorageSerializerSettingsInitializer settingsInitializer;
        private JsonSerializer documentSerializer;
        /// <summary>
        /// Null until SetSalt is called. While it is null, each BuildSerializer call gives the hash
        /// calculator a fresh random 12-byte salt.
        /// </summary>
        private byte[] salt;

        public DocumentDiffGenerator(Octopus.Core.RelationalStorage.IRelationalStorageSerializerSettingsInitializer settingsInitializer)
        {
            this.settingsInitializer = settingsInitializer;
            this.documentSerializer = BuildSerializer();
        }

        /// <summary>
        /// The salt is captured when the serializer is built, so the serializer must be rebuilt
        /// here or the old salt stays in use.
        /// </summary>
        public void SetSalt(byte[] newSalt)
        {
            this.salt = newSalt;
            this.documentSerializer = BuildSerializer();
        }

        /// <summary>
        /// The converter is added before the initializer runs. TypeNameHandling is set afterwards,
        /// so no type names end up in the snapshots whatever the initializer sets.
        /// </summary>
        private JsonSerializer BuildSerializer()
        {
            var hashCalculator = new EventStoreHashCalculator(salt);
            var settings = new JsonSerializerSettings
            {
                ContractResolver = new DocumentDiffContractResolver()
            };
            settings.Converters.Add(new PersistenceTypedIdJsonConverter()); 
            settingsInitializer.Initialize(settings, hashCalculator);
            settings.TypeNameHandling = TypeNameHandling.None;
            return JsonSerializer.Create(settings);
        }

        /// <summary>
        /// An IAuditable document is serialized through the projection its Audit() method returns,
        /// not as the document itself.
        /// </summary>
        public JObject SerializeDocument(object document)
        {
            if (document is IAuditable auditable)
                return JObject.FromObject(auditable.Audit(), documentSerializer);
            else
                return JObject.FromObject(document, documentSerializer);
        }

        /// <summary>
        /// Both inputs should come from SerializeDocument so that they are compared under the same
        /// settings. DocumentContext keeps the full before snapshot next to the patch operations.
        /// Differences stays null when the formatter returns null.
        /// </summary>
        public ChangeDetails GenerateDiff(JObject before, JObject after)
        {
            var differences = PatchFormatter.Format(JsonDiffer.Diff(before, after));

            return new ChangeDetails
            {
                DocumentContext = before,
                Differences = differences == null ? null : JArray.FromObject(differences, PatchSerializer)
            };
        }

        /// <summary>
        /// Wraps EventStoreContractResolver and adds one rule: a property marked
        /// ExcludeFromAuditDiff is left out of the snapshots, so changes to it never show up in a
        /// diff.
        /// </summary>
        internal class DocumentDiffContractResolver : IContractResolver
        {
            private readonly EventStoreContractResolver eventStoreContractResolver;

            public DocumentDiffContractResolver()
            {
                eventStoreContractResolver = new EventStoreContractResolver();
            }

            public JsonContract ResolveContract(System.Type type)
            {
                var contract = eventStoreContractResolver.ResolveContract(type);

                if (contract is JsonObjectContract objectContract)
                {
                    foreach (var property in objectContract.Properties)
                    {
                        // The attribute is also found when it is inherited. A property with no
                        // attribute provider compares as not true and stays included.
                        if (property.AttributeProvider?.GetAttributes(typeof(ExcludeFromAuditDiffAttribute), true).Any() == true)
                            property.Ignored = true;
                    }
                }

                return contract;
            }
        }
    }
}
