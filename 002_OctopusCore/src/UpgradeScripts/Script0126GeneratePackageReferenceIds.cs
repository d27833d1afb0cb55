/*
 * Rewrites every stored deployment process so that each package reference inside its steps'
 * actions gets a fresh unique Id. Actions that carry an `Octopus.Action.DeployRelease.ProjectId`
 * property also get their `Packages` collection replaced by a single reference built from that
 * project id. Execute reads each row's JSON as a dynamic object, edits it in place and writes the
 * row back only when something changed. The nested types exist only to shape and serialize the
 * property values and the new package reference.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.Core.Serialization;
using Octopus.Core.UpgradeScripts.Helpers;


namespace Octopus.Core.UpgradeScripts
{
    public class Script0126GeneratePackageReferenceIds : Initialization.DbCommandUpgradeScript
    {
        private static readonly JsonSerializerSettings JsonSettings = JsonSerialization.GetUpgradeScriptSerializerSettings();
        private static readonly object[] EmptyArray = new object[0];

        /// <summary>
        /// The count is read first so that the progress messages can report a total; rows are then
        /// streamed one at a time and each one is updated on its own.
        /// </summary>
        public override void Execute(Func<IDbCommand> commandFactory, DbUp.Engine.Output.IUpgradeLog log)
        {
            log.LogInformation("Adding unique ID's to package-references in deployment steps");

            var totalDeploymentProcesses = commandFactory.ExecuteScalar<int>("SELECT COUNT(*) FROM [dbo].[DeploymentProcess]");
            if (totalDeploymentProcesses > 1000) // somewhat arbitrary 
                log.LogInformation($"Processing {totalDeploymentProcesses} deployment processes, this may take some time...");

            var deploymentProcesses = commandFactory.Execute("SELECT Id, JSON FROM [dbo].[DeploymentProcess]");
            var deploymentProcessCount = 0;
            foreach (dynamic deploymentProcess in deploymentProcesses)
            {
                deploymentProcessCount += 1;

                string id = (string)deploymentProcess[0];
                var jsonblob = (string)deploymentProcess[1];

                // The result is a dynamic Json.NET object, so missing members such as Steps come
                // back as null rather than throwing, and edits to it change the tree that is later
                // serialized.
                dynamic json = JsonConvert.DeserializeObject(jsonblob, JsonSettings);
                var isProcessDirty = false;

                //http://stackoverflow.com/a/731344
                foreach (var step in json.Steps ?? EmptyArray)
                    foreach (var action in step.Actions ?? EmptyArray)
                    {
                        // Every package gets a new Guid, overwriting any Id it already had, so
                        // running this again would give new ids.
                        foreach (var package in action.Packages ?? EmptyArray)
                        {
                            package.Id = Guid.NewGuid().ToString();
                            isProcessDirty = true;
                        }

                        // This check runs after the Id loop, so for deploy-release actions the
                        // Packages array just given ids is replaced; the new reference carries its
                        // own Guid from its constructor.
                        if (IsDeployReleaseAction((JObject)action))
                        {
                            const string builtInFeedId = "feeds-builtin";
                            MigrateDeployReleaseProjectToPackagesCollection(builtInFeedId, (JObject)action);
                            // The process is marked dirty here whether or not the migration
                            // returned true.
                            isProcessDirty = true;
                        }
                    }


                // Rows with no steps, actions or packages are left untouched in the database.
                if (isProcessDirty)
                {
                    string serialisedNewProcess = JsonConvert.SerializeObject(json, JsonSettings);
                    commandFactory.UpdateJson("DeploymentProcess", id, serialisedNewProcess);
                }

                // Progress is logged at 100, 200, 300 and so on, not after the final partial
                // batch.
                if(deploymentProcessCount % 100 == 0)
                    log.LogInformation($"Processed {deploymentProcessCount} of {totalDeploymentProcesses} deployment processes");
            }
        }

        static bool IsDeployReleaseAction(JObject model)
        {
            // The Properties object is converted to a plain dictionary, so the key lookup here
            // uses that dictionary's own comparer rather than the case-insensitive one used by the
            // migration.
            return model.TryGetValue("Properties", out JToken properties) && properties.ToObject<IDictionary<string, object>>().ContainsKey("Octopus.Action.DeployRelease.ProjectId");
        }

        static bool MigrateDeployReleaseProjectToPackagesCollection(string feedId, JObject model)
        {
            // The properties dictionary built here compares keys with OrdinalIgnoreCase, so the
            // project-id key is found in any casing.
            var properties = ((JObject)model["Properties"]).ToObject<Script0126PropertiesDictionary>(JsonSerializer.Create(JsonSettings));

            // A missing, null, empty or whitespace project id leaves the action unchanged.
            if (!properties.TryGetValue("Octopus.Action.DeployRelease.ProjectId", out var projectId) || string.IsNullOrWhiteSpace(projectId?.Value))
            {
                return false;
            }

            // Trace of the constructor used here: the (packageId, feedId, enum) overload passes
            // name null down to the JSON constructor with id null. The result keeps the Guid Id
            // from the parameterless constructor, has an empty Name so it counts as primary, uses
            // the given feed and has AcquisitionLocation "NotAcquired".
            model["Packages"] = JArray.FromObject(new[]
            {
                new Script0126PackageReference(projectId.Value, feedId, Script0126PackageAcquisitionLocation.NotAcquired)
            });

            return true;
        }
        /// <summary>
        /// A variable representation in the system.
        /// Can be created from a <see cref="String" /> or a <see cref="DateTime" />.
        /// Can be <see cref="IsSensitive" />.
        /// </summary>
        class Script0126PropertyValue : IEquatable<Script0126PropertyValue>
        {
            public Script0126PropertyValue(string? value, bool isSensitive = false)
            {
                // A null value is stored as an empty string, so Value is never null when it comes
                // from this constructor and HasValue is false for both null and "".
                Value = value ?? string.Empty;
                IsSensitive = isSensitive;
            }

            public string? Value { get; }

            public bool IsSensitive { get; }

            public bool HasValue => !string.IsNullOrEmpty(Value);

            public bool Equals(Script0126PropertyValue? other)
            {
                if (other is null) return false;
                if (ReferenceEquals(this, other)) return true;
                // Two values are equal only when both the text and the sensitivity flag match, so
                // the same text with different sensitivity is not equal.
                return string.Equals(Value, other.Value) && IsSensitive.Equals(other.IsSensitive);
            }

            public override bool Equals(object? obj)
            {
                if (obj is null) return false;
                if (ReferenceEquals(this, obj)) return true;
                if (obj.GetType() != GetType()) return false;
                return Equals((Script0126PropertyValue)obj);
            }

            public override int GetHashCode()
            {
                unchecked
                {
                    // The value hash is multiplied by 397 and then XORed with the flag's hash;
                    // unchecked lets the multiplication wrap instead of throwing on overflow.
                    return ((Value != null ? Value.GetHashCode() : 0) * 397) ^ IsSensitive.GetHashCode();
                }
            }

            public static bool operator ==(Script0126PropertyValue left, Script0126PropertyValue right) => object.Equals(left, right);
            public static bool operator !=(Script0126PropertyValue left, Script0126PropertyValue right) => !object.Equals(left, right);
            /// <summary>
            /// Casting a null instance gives null instead of throwing.
            /// </summary>
            public static explicit operator string?(Script0126PropertyValue v) => v?.Value;
            public static explicit operator Script0126PropertyValue(string v) => new Script0126PropertyValue(v);
            public static explicit operator Script0126PropertyValue(DateTime v) => new Script0126PropertyValue(v.ToString());

            public override string ToString() => Value ?? string.Empty;

            public Script0126PropertyValue Clone() => new Script0126PropertyValue(Value, IsSensitive);
        }


        [JsonDictionary]
        class Script0126PropertiesDictionary : Dictionary<string, Script0126PropertyValue>
        {
            public Script0126PropertiesDictionary(IDictionary<string, Script0126PropertyValue> values)
                : base(values, StringComparer.OrdinalIgnoreCase)
            {
            }

            /// <summary>
            /// Json.NET builds instances through this constructor, which is what makes deserialized
            /// property keys case-insensitive.
            /// </summary>
            [JsonConstructor]
            public Script0126PropertiesDictionary()
                : base(StringComparer.OrdinalIgnoreCase) { }

            /// <summary>
            /// The merged result is copied with the default comparer, so unlike the other
            /// constructors this one compares keys case-sensitively.
            /// </summary>
            public Script0126PropertiesDictionary(params IDictionary<string, Script0126PropertyValue>[] propertiesDictionaries)
                : base(Merge(propertiesDictionaries)) { }

            /// <summary>
            /// When several dictionaries share a key, the value from the earliest one wins: merging
            /// {A:1} with {A:2} gives {A:1}. Keys that differ only in case stay separate.
            /// </summary>
            static IDictionary<TKey, TValue> Merge<TKey, TValue>(IDictionary<TKey, TValue>[] dictionaries) => dictionaries
                .SelectMany(dict => dict)
                .ToLookup(pair => pair.Key, pair => pair.Value)
                .ToDictionary(group => group.Key, group => group.First());
        }

        enum Script0126PackageAcquisitionLocation
        {
            /// <summary>
            /// Being the first member, Server is the zero value that an unset enum field holds.
            /// </summary>
            Server, // Default
            ExecutionTarget,
            NotAcquired
        }

        class Script0126PackageReference
        {
            public Script0126PackageReference(string name, string packageId, string feedId, Script0126PackageAcquisitionLocation acquisitionLocation)
                : this(name, packageId, feedId, acquisitionLocation.ToString()) { }

            public Script0126PackageReference(string name, string packageId, string feedId, string acquisitionLocation)
                : this(null, name, packageId, feedId, acquisitionLocation) { }

            /// <summary>
            /// Json.NET passes the stored id through this constructor because Id has no setter; an
            /// empty or null id keeps the Guid assigned by the parameterless constructor.
            /// </summary>
            [JsonConstructor]
            public Script0126PackageReference(string? id, string? name, string packageId, string feedId, string acquisitionLocation) : this()
            {
                if (!string.IsNullOrEmpty(id))
                {
                    Id = id;
                }

                PackageId = packageId;
                // This replaces the "feeds-builtin" default with whatever feed is passed, null
                // included.
                FeedId = feedId;
                AcquisitionLocation = acquisitionLocation;
                Name = name ?? string.Empty;
            }

            public Script0126PackageReference(string packageId, string feedId, Script0126PackageAcquisitionLocation acquisitionLocation)
                : this(null, packageId, feedId, acquisitionLocation) { }

            public Script0126PackageReference(string packageId, string feedId, string acquisitionLocation)
                : this(null, packageId, feedId, acquisitionLocation) { }

            public Script0126PackageReference(string packageId, string feedId)
                : this(packageId, feedId, Script0126PackageAcquisitionLocation.Server) { }

            public Script0126PackageReference(string? id)
                : this()
            {
                if (!string.IsNullOrEmpty(id))
                {
                    Id = id;
                }
            }

            public string Name { get; set; } = string.Empty;

            public string PackageId { get; set; } = string.Empty;

            public string AcquisitionLocation { get; set; } = string.Empty;

            /// <summary>
            /// Every other constructor chains here, so each reference starts with a new Guid, an
            /// empty Properties dictionary and the built-in feed.
            /// </summary>
            public Script0126PackageReference()
            {
                Id = Guid.NewGuid().ToString();
                Properties = new Dictionary<string, string>();
                FeedId = "feeds-builtin";
            }

            public string Id { get; }
            public string FeedId { get; set; }
            /// <summary>
            /// With Reuse, deserialization fills the dictionary created by the constructor instead
            /// of assigning a new one.
            /// </summary>
            [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Reuse)]
            public IDictionary<string, string> Properties { get; private set; }

            [JsonIgnore]
            public bool IsPrimaryPackage
            {
                // A reference with an empty Name is the primary package, which is the case for the
                // reference the migration creates.
                get { return Name == ""; }
            }

           
            public Script0126PackageReference Clone()
            {
                var clone = new Script0126PackageReference(Id, Name, PackageId, FeedId, AcquisitionLocation);

                // Properties is copied into a new dictionary, so later edits to the clone's
                // properties do not affect the original.
                clone.Properties = new Dictionary<string, string>(Properties);

                return clone;
            }

            public bool NameMatches(string name)
            {
                // An empty Name matches only a null or empty argument; any other name is compared
                // ignoring case.
                if (this.Name == "")
                {
                    return string.IsNullOrEmpty(name);
                }

                return Name.Equals(name, StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
