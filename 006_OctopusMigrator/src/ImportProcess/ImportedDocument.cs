/*
 * Wraps one JSON document from the source data. At construction it works out the document's CLR
 * type, source id, name and deleted flag, either from a "@metadata" block or from a Json.NET
 * "$type" field. Callers then turn it into a typed object with the supplied serializer, or read a
 * value at a JSON path. A value stored as an object is decrypted with the source master key, and
 * any other value is returned as given.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security.MasterKey;
using Octopus.Migrator.Util;
using Octopus.Shared.Diagnostics;

namespace Octopus.Migrator.ImportProcess
{
    public class ImportedDocument : IImportedDocumentMetadata
    {
        private static readonly CollectionTypeMap CollectionTypeMap = new CollectionTypeMap();
        private readonly ILogWithContext log = Log.Octopus();
        private readonly JsonSerializer serializer;
        private readonly IMasterKeyEncryption sourceMasterKeyEncryption;

        public ImportedDocument(JObject instance, JsonSerializer serializer,
            IMasterKeyEncryption sourceMasterKeyEncryption)
        {
            Json = instance;
            this.serializer = serializer;
            this.sourceMasterKeyEncryption = sourceMasterKeyEncryption;

            var metadata = instance.Value<JObject>("@metadata");
            if (metadata != null)
            {
                var clrType = metadata.Value<string>("Raven-Clr-Type");
                // Keeps only the last dot-separated segment of the type name, so "X.Y.Machine"
                // becomes "Machine".
                var ravenClrType = clrType != null ? clrType.Split('.').Last() : null;
                var ravenEntityName = metadata.Value<string>("Raven-Entity-Name");
                var type = metadata.Value<string>("Type");

                // The three names are tried in order: CLR type, then entity name, then Type. The
                // first one the map resolves is used.
                if (ravenClrType != null) DocumentType = CollectionTypeMap.GetType(ravenClrType);

                if (DocumentType == null && ravenEntityName != null)
                    DocumentType = CollectionTypeMap.GetType(ravenEntityName);

                if (DocumentType == null && type != null) DocumentType = CollectionTypeMap.GetType(type);

                // Uses the metadata "@id" and falls back to the document's own "Id".
                SourceId = metadata.Value<string>("@id") ?? instance.Value<string>("Id");
                Deleted = metadata.Value<bool>("Deleted");

                // Known collections and id prefixes without a mapped type are skipped quietly. In
                // every case an unmapped document is still built, with DocumentType left null.
                if (DocumentType == null
                    && !string.Equals(ravenEntityName, "Interruptions")
                    && !string.Equals(ravenEntityName, "BackupConfigurations")
                    && !string.Equals(ravenEntityName, "RetentionPolicies")
                    && !SourceId.StartsWith("UniqueConstraints")
                    && !SourceId.StartsWith("Raven")
                    && !SourceId.StartsWith("schemaversions-global"))
                    log.Warn(
                        $"Could not map type c:{clrType} r:{ravenEntityName} a:{type} id:{SourceId}");
            }
            else
            {
                // A "$type" that cannot be resolved throws instead of leaving the type null. In
                // this branch Deleted stays false.
                var jsonNetType = (string) instance["$type"];
                ReflectionUtils.SplitFullyQualifiedTypeName(jsonNetType, out var assemblyName,
                    out var typeName);
                DocumentType = TypeConversionBinder.Instance.BindToType(typeName, assemblyName);

                if (DocumentType == null)
                    throw new ArgumentException("$type contained " + jsonNetType);

                SourceId = instance.Value<string>("Id");
            }
            
            // Takes the first of Name, Username or ApiKeyHashed that is present, or null if none
            // is.
            Name = instance.Value<string>("Name") ?? instance.Value<string>("Username") ?? instance.Value<string>("ApiKeyHashed");
        }

        public string SourceId { get; }

        public string Name { get; }

        public Type DocumentType { get; }

        public JObject Json { get; }
        public bool Deleted { get; }

        public T As<T>()
        {
            return Json.ToObject<T>(serializer);
        }

        /// <summary>
        /// Returns null when the path matches nothing. A plain token is converted straight to
        /// bytes, which Json.NET does from a base64 string. An object is read as EncryptedBytes and
        /// decrypted with the source key.
        /// </summary>
        public byte[] DecryptAsBytes(string path)
        {
            var token = Json.SelectToken(path);
            if (token == null) return null;

            if (!(token is JObject jObject)) return token.Value<byte[]>();
            var encryptedBytes = jObject.ToObject<EncryptedBytes>();
            return sourceMasterKeyEncryption.ToPlaintext(encryptedBytes);
        }

        /// <summary>
        /// Null from DecryptAsBytes is passed through; otherwise the bytes are encoded as base64.
        /// </summary>
        public string DecryptAsBase64(string path)
        {
            var bytes = DecryptAsBytes(path);
            if (bytes != null) return Convert.ToBase64String(bytes);

            return null;
        }

        /// <summary>
        /// Null is passed through; otherwise the bytes are decoded as UTF-8 text.
        /// </summary>
        public string DecryptAsString(string path)
        {
            var bytes = DecryptAsBytes(path);
            if (bytes != null) return System.Text.Encoding.UTF8.GetString(bytes);

            return null;
        }
    }
}
