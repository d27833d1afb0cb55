/*
 * Rewrites stored JSON documents so that package settings held as action properties also appear as
 * a one-element Packages array. Execute first walks every DeploymentProcess row, visiting each
 * action under each step, then the ActionTemplate and ActionTemplateVersion rows, whose whole
 * document is treated as a single action. Each row is deserialized, passed to
 * MigratePropertiesToCollection, and written back through UpdateJson only when that method reports
 * a change, so rows with no package id stay untouched. The nested classes are local copies of the
 * property and package shapes, used to read Properties and build the new array with one shared set
 * of serializer settings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using DbUp.Engine.Output;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.Core.Initialization;
using Octopus.Core.Serialization;
using Octopus.Core.UpgradeScripts.Helpers;

namespace Octopus.Core.UpgradeScripts
{
    public class Script0120ConvertPackagePropertiesToPackagesCollection : DbCommandUpgradeScript
    {
        /// <summary>
        /// Shared by deserialization, reserialization and the ToObject call, so documents
        /// round-trip with the same conventions.
        /// </summary>
        private static readonly JsonSerializerSettings JsonSettings = JsonSerialization.GetUpgradeScriptSerializerSettings();
        /// <summary>
        /// Fallback for foreach when Steps or Actions is null, so such a document simply yields no
        /// actions.
        /// </summary>
        private static readonly object[] EmptyArray = new object[0];

        /// <summary>
        /// Deployment processes are migrated before templates; the two passes share no state beyond
        /// the command factory and log.
        /// </summary>
        public override void Execute(Func<IDbCommand> commandFactory, IUpgradeLog log)
        {
            MigrateDeploymentActions(commandFactory, log);
            MigrateActionTemplates(commandFactory, log);
        }

        private static void MigrateDeploymentActions(Func<IDbCommand> commandFactory, IUpgradeLog log)
        {
            log.LogInformation("Converting deployment-action package properties into packages collection");

            // We want to apply the changes in a transaction
            // however some customers have tens of thousands deployments
            // which makes too long to run within a TX.
            // So we migrate each JSON document separately.

            var deploymentsCount = commandFactory.ExecuteScalar<int>("SELECT COUNT(*) FROM [dbo].[DeploymentProcess]");
            // The warning is only printed for more than 1000 processes; smaller databases get just
            // the progress lines.
            if (deploymentsCount > 1000)
                log.LogInformation($"Processing {deploymentsCount} deployment processes, this may take some time");

            var deploymentsQuery = "SELECT Id, JSON FROM [dbo].[DeploymentProcess]";
            var processed = 0;
            foreach (dynamic row in commandFactory.Execute(deploymentsQuery))
            {
                processed++;
                var id = (string)row[0];
                var json = (string)row[1];
                dynamic model = JsonConvert.DeserializeObject(json, JsonSettings);

                var hasPackageActions = false;
                // Each action object is changed in place inside model, so serializing model
                // afterwards carries every converted action.
                foreach (var step in model.Steps ?? EmptyArray)
                {
                    foreach (var action in step.Actions ?? EmptyArray)
                    {
                        // Written as a separate if rather than combined with the flag through a
                        // short-circuiting operator, so every action is converted even after an
                        // earlier one already set the flag.
                        if (MigratePropertiesToCollection(action)) hasPackageActions = true;
                    }
                }

                // Rows with no package action are not reserialized, which avoids rewriting
                // documents that would come out unchanged.
                if (hasPackageActions)
                {
                    string newJson = JsonConvert.SerializeObject(model, JsonSettings);
                    commandFactory.UpdateJson("DeploymentProcess", id, newJson);
                }

                // Progress is reported every 100 rows; with 250 processes the messages appear at
                // 100 and 200 only.
                if (processed % 100 == 0) log.LogInformation($"Processed {processed} of {deploymentsCount}");
            }
        }

        private static void MigrateActionTemplates(Func<IDbCommand> commandFactory, IUpgradeLog log)
        {
            log.LogInformation("Converting action-template package properties into packages collection");
            foreach (dynamic row in commandFactory.Execute("SELECT Id, JSON FROM [dbo].[ActionTemplate]"))
            {
                var id = (string)row[0];
                var json = (string)row[1];
                dynamic model = JsonConvert.DeserializeObject(json, JsonSettings);

                // A template document is itself the action, so its top-level Properties are
                // converted directly.
                if (MigratePropertiesToCollection(model))
                {
                    string newJson = JsonConvert.SerializeObject(model, JsonSettings);
                    commandFactory.UpdateJson("ActionTemplate", id, newJson);
                }
            }

            // Same conversion as above, applied to every stored template version.
            foreach (dynamic row in commandFactory.Execute("SELECT Id, JSON FROM [dbo].[ActionTemplateVersion]"))
            {
                var id = (string)row[0];
                var json = (string)row[1];
                dynamic model = JsonConvert.DeserializeObject(json, JsonSettings);

                if (MigratePropertiesToCollection(model))
                {
                    string newJson = JsonConvert.SerializeObject(model, JsonSettings);
                    commandFactory.UpdateJson("ActionTemplateVersion", id, newJson);
                }
            }
        }

        /// <summary>
        /// Returns true only when a non-blank package id was found and Packages was set on model;
        /// otherwise model is left unchanged.
        /// </summary>
        private static bool MigratePropertiesToCollection(JObject model)
        {
            // The dictionary compares keys case-insensitively, so a key spelled with different
            // letter case still matches the lookups below.
            var properties = ((JObject)model["Properties"]).ToObject<Script0120PropertiesDictionary>(JsonSerializer.Create(JsonSettings));

            // A missing, null or whitespace-only package id means the action has no package, so
            // nothing is written.
            if (!properties.TryGetValue("Octopus.Action.Package.PackageId", out var packageId)
                || string.IsNullOrWhiteSpace(packageId?.Value)) return false;

            // A missing feed id becomes an empty string, which replaces the reference's default
            // feed.
            properties.TryGetValue("Octopus.Action.Package.FeedId", out var feedId);
            properties.TryGetValue("Octopus.Action.Package.DownloadOnTentacle", out var shouldDownloadOnTentacle);
            var acquisitionLocation = ConvertDownloadOnTentacleToAcquisitionLocation(shouldDownloadOnTentacle?.Value);
            // The three-string constructor passes a null name through the chain, so Name ends up
            // empty (the primary package) and Id keeps the newly generated GUID.
            var packages = new[] {new Script0120PackageReference(packageId.Value, feedId?.Value ?? "", acquisitionLocation)};
            // Assigning the key adds Packages or overwrites an existing one; the original
            // Properties entries stay in the document.
            model["Packages"] = JArray.FromObject(packages);
            return true;
        }
        
        /// <summary>
        /// Maps the old flag text to an acquisition location name: blank or "False" gives "Server",
        /// "True" gives "ExecutionTarget".
        /// </summary>
        static string ConvertDownloadOnTentacleToAcquisitionLocation(string? shouldDownloadOnTentacle)
        {
            if (string.IsNullOrWhiteSpace(shouldDownloadOnTentacle)) return Script0120PackageAcquisitionLocation.Server.ToString();
            // The match is case-sensitive, so a value such as "true" falls to the default branch
            // and is stored exactly as written.
            switch (shouldDownloadOnTentacle)
            {
                case "False":
                    return Script0120PackageAcquisitionLocation.Server.ToString();
                case "True":
                    return Script0120PackageAcquisitionLocation.ExecutionTarget.ToString();
                default:
                    return shouldDownloadOnTentacle;
            }
        }

        /// <summary>
        /// Its public properties form the package entries written into Packages; IsPrimaryPackage
        /// is excluded by JsonIgnore.
        /// </summary>
        class Script0120PackageReference
        {
            public Script0120PackageReference(string name, string packageId, string feedId, Script0120PackageAcquisitionLocation acquisitionLocation)
                : this(name, packageId, feedId, acquisitionLocation.ToString())
            {
            }

            public Script0120PackageReference(string name, string packageId, string feedId, string acquisitionLocation)
                : this(null, name, packageId, feedId, acquisitionLocation)
            {
            }

            /// <summary>
            /// Used when Json.NET reads a reference; a null or empty id keeps the GUID assigned by
            /// the parameterless constructor.
            /// </summary>
            [JsonConstructor]
            public Script0120PackageReference(string? id, string name, string packageId, string feedId, string acquisitionLocation)
                : this()
            {
                if (!string.IsNullOrEmpty(id))
                    Id = id;

                PackageId = packageId;
                FeedId = feedId;
                AcquisitionLocation = acquisitionLocation;
                // A null name is stored as an empty string, which marks the primary package.
                Name = name ?? string.Empty;
            }

            public Script0120PackageReference(string packageId, string feedId, Script0120PackageAcquisitionLocation acquisitionLocation)
                : this(null, packageId, feedId, acquisitionLocation)
            {
            }
            
            public Script0120PackageReference(string packageId, string feedId, string acquisitionLocation)
                : this(null, packageId, feedId, acquisitionLocation)
            {
            }

            public Script0120PackageReference(string packageId, string feedId)
                : this(packageId, feedId, Script0120PackageAcquisitionLocation.Server)
            {
            }

            public Script0120PackageReference(string id) : this()
            {
                if (!string.IsNullOrEmpty(id))
                    Id = id;
            }

            /// <summary>
            /// Every constructor chains here, so each instance starts with a fresh GUID, an empty
            /// Properties dictionary and a default feed id that later assignments may overwrite.
            /// </summary>
            public Script0120PackageReference()
            {
                Id = Guid.NewGuid().ToString();
                this.Properties = new Dictionary<string, string>();
                this.FeedId = "feeds-builtin";
            }

            public string Id { get; }
            public string FeedId { get; set; }

            /// <summary>
            /// With Reuse and a private setter, Json.NET fills the dictionary created in the
            /// constructor instead of replacing it.
            /// </summary>
            [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Reuse)]
            public IDictionary<string, string> Properties { get; private set; }

            public string Name { get; set; } = string.Empty;

            [JsonIgnore]
            public bool IsPrimaryPackage => Name == "";

            public string PackageId { get; set; } = string.Empty;

            public string AcquisitionLocation { get; set; } = string.Empty;


            /// <summary>
            /// Copies Properties into a new dictionary so changes to the clone's properties do not
            /// reach the original.
            /// </summary>
            public Script0120PackageReference Clone()
            {
                return new Script0120PackageReference(Id, Name, PackageId, FeedId, AcquisitionLocation)
                {
                    Properties = new Dictionary<string, string>(Properties)
                };
            }

            /// <summary>
            /// An empty Name matches only a null or empty argument; any other name is compared
            /// ignoring case.
            /// </summary>
            public bool NameMatches(string? name)
            {
                return Name == ""
                    ? string.IsNullOrEmpty(name)
                    : Name.Equals(name, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Keys compare case-insensitively when built by the parameterless or single-dictionary
        /// constructor.
        /// </summary>
        [JsonDictionary]
        class Script0120PropertiesDictionary : Dictionary<string, Script0120PropertyValue>
        {
            public Script0120PropertiesDictionary(IDictionary<string, Script0120PropertyValue> values)
                : base(values, StringComparer.OrdinalIgnoreCase)
            {
            }

            [JsonConstructor]
            public Script0120PropertiesDictionary() : base(StringComparer.OrdinalIgnoreCase)
            {
            }

            public Script0120PropertiesDictionary(params IDictionary<string, Script0120PropertyValue>[] propertiesDictionaries)
                :
                    // Not the most efficient, but it's not used often enough for it to matter
                    base(Merge(propertiesDictionaries))
            {
            }

            /// <summary>
            /// Keys are taken in input order and the first value seen wins, so with two
            /// dictionaries both holding "A" the value from the first is kept.
            /// </summary>
            private static IDictionary<TKey, TValue> Merge<TKey, TValue>(IDictionary<TKey, TValue>[] dictionaries)
            {
                return dictionaries
                    .SelectMany(dict => dict)
                    .ToLookup(pair => pair.Key, pair => pair.Value)
                    .ToDictionary(group => group.Key, group => group.First());
            }
        }

        /// <summary>
        /// Holds a property's text plus a sensitivity flag; two values are equal only when both the
        /// text and the flag match.
        /// </summary>
        class Script0120PropertyValue : IEquatable<Script0120PropertyValue>
        {
            public Script0120PropertyValue(string value, bool isSensitive = false)
            {
                // A null value is stored as an empty string, so Value is never null and HasValue
                // is false for both cases.
                Value = value ?? string.Empty;
                IsSensitive = isSensitive;
            }

            public string Value { get; }
            public bool IsSensitive { get; }

            public bool HasValue => !string.IsNullOrEmpty(Value);

            public bool Equals(Script0120PropertyValue? other)
            {
                if (other is null) return false;
                if (ReferenceEquals(this, other)) return true;
                return string.Equals(Value, other.Value) && IsSensitive.Equals(other.IsSensitive);
            }

            public override bool Equals(object? obj)
            {
                if (obj is null) return false;
                if (ReferenceEquals(this, obj)) return true;
                if (obj.GetType() != GetType()) return false;
                return Equals((Script0120PropertyValue) obj);
            }

            public override int GetHashCode()
            {
                // Combines the text hash and the flag so values that are equal by Equals also hash
                // alike.
                return ((Value != null ? Value.GetHashCode() : 0) * 397) ^ IsSensitive.GetHashCode();
            }

            /// <summary>
            /// Delegates to the static object.Equals, which handles null on either side before
            /// calling the override.
            /// </summary>
            public static bool operator ==(Script0120PropertyValue? left, Script0120PropertyValue? right)
            {
                return Equals(left, right);
            }

            public static bool operator !=(Script0120PropertyValue? left, Script0120PropertyValue? right)
            {
                return !Equals(left, right);
            }

            public static explicit operator string?(Script0120PropertyValue? v) => v?.Value;
            public static explicit operator Script0120PropertyValue(string v) => new Script0120PropertyValue(v, false);
            /// <summary>
            /// The date is formatted with the current culture's default format and is not marked
            /// sensitive.
            /// </summary>
            public static explicit operator Script0120PropertyValue(DateTime v) => new Script0120PropertyValue(v.ToString(), false);

            public override string ToString() => Value;

            public Script0120PropertyValue Clone() => new Script0120PropertyValue(Value, IsSensitive);
        }
        
        /// <summary>
        /// The conversion method itself returns only the Server and ExecutionTarget names; other
        /// stored text is passed through as it was.
        /// </summary>
        enum Script0120PackageAcquisitionLocation
        {
            Server,
            ExecutionTarget,
            NotAcquired,
        }
    }
}
