/*
 * Gives action-template packages identifiers derived by hashing the template name with the package
 * name, then rewrites the stored JSON that refers to them. Execute streams each template row, adds
 * a primary package built from the template's package properties when no unnamed package exists,
 * stamps hashed ids onto the packages and records a package-name-to-id map. That map is reused for
 * the template's version rows, then for unfrozen deployment processes that use the template. For
 * each changed process, a per-action record of old and new package ids patches the owning
 * project's release-creation and versioning package references and its channel rules. Changed rows
 * are written back through UpdateJson.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Octopus.Core.UpgradeScripts.Helpers;

namespace Octopus.Core.UpgradeScripts
{
    /// <summary>
    /// This script gives the packages of action templates identifiers derived from the template and package names, and synchronises
    /// those identifiers into the template versions, the unfrozen deployment processes based on the template, and the projects and channels
    /// that refer to those packages.
    ///
    /// N.B This script declares its own models as it's job is to correct a bad process and therefore must be able to correct incorrect data
    /// that wouldn't deserialize just with how we would like to serialize it now.
    ///
    /// This script's paradigm is: Load Row, Deserialize Row, Mutate Row's 
    /// Json (that is shared by multiple rows (Version)), and save it using what was started and now updated
    /// </summary>
    public class Script0133SyncActionTemplatePackageIds : Core.Initialization.DbCommandExecutorUpgradeScript
    {
        /// <summary>
        /// One settings instance is used for every parse and write here, and also to build the
        /// JsonSerializer the property and package helpers use, so all rows round-trip with the
        /// same conventions.
        /// </summary>
        private static readonly Newtonsoft.Json.JsonSerializerSettings JsonSettings = Serialization.JsonSerialization.GetUpgradeScriptSerializerSettings();

        /// <summary>
        /// Raw row as read from a table: its Id, Name and unparsed JSON column. The JSON is parsed
        /// and re-serialized by Execute; the record itself is never written back.
        /// </summary>
        public class DataRecord
        {
            public string Id { get; set; }
            public string Name { get; set; }
            public string Json { get; set; }
        }

        public class DeploymentProcessDataRecord : DataRecord
        {
            /// <summary>
            /// Filled from the DeploymentProcess OwnerId column, and used to load the owning
            /// project and its channels.
            /// </summary>
            public string ProjectId { get; set; }
        }

        /// <summary>
        /// Built per deployment process for each action that uses the current template, keyed by
        /// action Id, so project and channel references naming that action can be mapped from old
        /// package ids to new ones.
        /// </summary>
        private class DeploymentAction
        {
            public string Id { get; set; }
            public string Name { get; set; }
            public IList<PackageReference> PackageReferences { get; } = new List<PackageReference>();
        }

        private class PackageReference
        {
            /// <summary>
            /// The package's Id before this script replaced it. It can be null when the stored
            /// package had no Id, and such entries are skipped by the id lookup in
            /// UpdatePackageReferenceIdIfMatching.
            /// </summary>
            public string OriginalId { get; set; }
            public string NewId { get; set; }
        }

        public override void Execute(Core.Initialization.IDbCommandExecutor commandExecutor, DbUp.Engine.Output.IUpgradeLog log)
        {
            foreach (var actionTemplateRecord in FetchActionTemplates(commandExecutor))
            {
                // Parsed without a type, so the result is a JObject used dynamically; this lets
                // malformed or partial documents be edited field by field.
                dynamic actionTemplate = JsonConvert.DeserializeObject(actionTemplateRecord.Json, JsonSettings);
                var hasActionTemplateChanged = false;

                // The dynamic JObject is bound at run time to the JObject parameter. A true result
                // means a primary package was appended to Packages.
                if (EnsureTemplatePackageFromPropertiesIsInPackagesCollection(actionTemplateRecord, actionTemplate))
                {
                    hasActionTemplateChanged = true;
                }

                // Maps package name to new id, using the default case-sensitive comparer. Filled
                // from the template first, then extended by names that occur only in versions, and
                // consulted for every deployment action package.
                var packageOriginalToNewReferenceMap = new Dictionary<string, string>();

                // Every package gets an id, so any template with at least one package is re-saved
                // even when the ids were already correct.
                foreach (var templatePackage in actionTemplate.Packages ?? Enumerable.Empty<dynamic>())
                {
                    // A missing name is treated as the empty name of the primary package, whose id
                    // is therefore the hash of the template name alone.
                    var templatePackageName = (string)templatePackage.Name ?? "";
                    templatePackage.Id = GenerateId(actionTemplateRecord, templatePackageName);
                    packageOriginalToNewReferenceMap[templatePackageName] = (string)templatePackage.Id;
                    hasActionTemplateChanged = true;
                }

                if (hasActionTemplateChanged)
                {
                    UpdateJson(commandExecutor, "ActionTemplate", actionTemplateRecord.Id, JsonConvert.SerializeObject(actionTemplate, JsonSettings));
                }

                // Versions are selected by LatestActionTemplateId, so each version row linked to
                // this template is updated right after the template.
                var versions = FetchActionTemplateVersions(commandExecutor, actionTemplateRecord.Id);
                foreach (var versionRecord in versions)
                {
                    dynamic actionTemplateVersion = JsonConvert.DeserializeObject(versionRecord.Json, JsonSettings);
                    var hasActionTemplateVersionChanged = false;

                    // The template record, not the version, is passed in, so a version's added
                    // primary package is hashed from the template name and gets the same id as the
                    // template's primary package.
                    if (EnsureTemplatePackageFromPropertiesIsInPackagesCollection(actionTemplateRecord, actionTemplateVersion))
                    {
                        hasActionTemplateVersionChanged = true;
                    }

                    foreach (var templatePackage in actionTemplateVersion.Packages ?? Enumerable.Empty<dynamic>())
                    {
                        var templatePackageName = (string)templatePackage.Name ?? "";
                        string templatePackageId;
                        // A name already known from the template or an earlier version reuses its
                        // id. For example, package "site" in two versions ends up with the same id
                        // as in the template.
                        if (packageOriginalToNewReferenceMap.TryGetValue(templatePackageName, out templatePackageId))
                        {
                            templatePackage.Id = templatePackageId;
                        }
                        else
                        {
                            // A name seen only in versions still gets a deterministic id and is
                            // added to the map, so later versions and processes resolve it too.
                            templatePackage.Id = GenerateId(actionTemplateRecord, templatePackageName);
                            packageOriginalToNewReferenceMap[templatePackageName] = (string)templatePackage.Id;
                        }

                        hasActionTemplateVersionChanged = true;
                    }

                    if (hasActionTemplateVersionChanged)
                    {
                        UpdateJson(commandExecutor, "ActionTemplateVersion", versionRecord.Id, JsonConvert.SerializeObject(actionTemplateVersion, JsonSettings));
                    }
                }

                // With no packages on the template or any version there is nothing to map, so the
                // process, project and channel queries are skipped.
                if (!packageOriginalToNewReferenceMap.Any())
                    continue;

                // The query pre-filters with a substring LIKE on the JSON. The exact,
                // case-insensitive template id check on each action below decides which actions
                // are really touched.
                var processes = FetchDeploymentProcesses(commandExecutor, actionTemplateRecord.Id);
                foreach (var deploymentProcessRecord in processes)
                {
                    dynamic deploymentProcess = JsonConvert.DeserializeObject(deploymentProcessRecord.Json, JsonSettings);
                    var hasProcessChanged = false;
                    // The project row is loaded only when first needed: for a warning message, or
                    // after the process has changed. The parsed project JSON and the channel list
                    // are also lazy, so each is read at most once per process.
                    var lazyProjectRecord = new Lazy<DataRecord>(() => FetchProject(commandExecutor, deploymentProcessRecord.ProjectId));
                    // One parsed project object is shared by the release-creation and versioning
                    // edits, so both changes are saved together in a single write.
                    var lazyProjectJson = new Lazy<Newtonsoft.Json.Linq.JObject>(() => (Newtonsoft.Json.Linq.JObject)JsonConvert.DeserializeObject(lazyProjectRecord.Value.Json, JsonSettings));
                    var lazyChannelRecords = new Lazy<IEnumerable<DataRecord>>(() => FetchChannelDataRecords(commandExecutor, deploymentProcessRecord.ProjectId));
                    var deploymentActionMap = new Dictionary<string, DeploymentAction>();
                    var isProjectJsonChanged = false;

                    foreach (var deploymentStep in deploymentProcess.Steps ?? Enumerable.Empty<dynamic>())
                    {
                        foreach (var deploymentAction in deploymentStep.Actions ?? Enumerable.Empty<dynamic>())
                        {
                            // The as cast yields null when Properties is missing or is not an
                            // object, which the check below treats as an action not based on a
                            // template.
                            var deploymentActionProperties = deploymentAction.Properties as Newtonsoft.Json.Linq.JObject;
                            Newtonsoft.Json.Linq.JToken deploymentActionTemplateVersionId;
                            // Actions without the template id property, or pointing to another
                            // template, are left as they are and kept out of deploymentActionMap.
                            if (deploymentActionProperties == null ||
                                deploymentActionProperties.TryGetValue("Octopus.Action.Template.Id", out deploymentActionTemplateVersionId) == false ||
                                !actionTemplateRecord.Id.Equals((string)deploymentActionTemplateVersionId, StringComparison.OrdinalIgnoreCase))
                            {
                                continue;
                            }

                            var deploymentActionItem = new DeploymentAction
                            {
                                Id = deploymentAction.Id,
                                Name = deploymentAction.Name
                            };
                            // Registered before its packages are examined, so an action whose
                            // packages all fail to match is still present, with no references, for
                            // the lookups later.
                            deploymentActionMap[deploymentActionItem.Id] = deploymentActionItem;

                            // A missing Packages array yields an empty sequence, so such an action
                            // is recorded with zero package references.
                            var packages = (IEnumerable<dynamic>)deploymentAction.Packages ?? Enumerable.Empty<dynamic>();
                            // Iterates a List copy of the sequence while the loop body reassigns
                            // Id on each package element.
                            foreach (var package in packages.ToList())
                            {
                                var packageReferenceName = (string)package.Name ?? "";

                                // Matching is by package name against the template map. An
                                // unmatched package keeps its old Id and adds no reference, which
                                // can later make UpdatePackageReferenceIdIfMatching fail for this
                                // action.
                                if (!packageOriginalToNewReferenceMap.TryGetValue(packageReferenceName, out var packageReferenceId))
                                {
                                    log.LogWarning($"Could not find matching package in step template '{actionTemplateRecord.Name}' for deployment action '{(string)deploymentAction.Name}' of project '{lazyProjectRecord.Value.Name}'");
                                    continue;
                                }

                                // The old Id is read before it is overwritten, because project and
                                // channel references still store it and must be translated via
                                // OriginalId.
                                var packageId = (string)package.Id;
                                package.Id = packageReferenceId;

                                deploymentActionItem.PackageReferences.Add(new PackageReference
                                {
                                    OriginalId = packageId,
                                    NewId = packageReferenceId
                                });

                                hasProcessChanged = true;
                            }
                        }
                    }

                    // Project and channel references are updated only when at least one package in
                    // this process received a new id.
                    if (hasProcessChanged)
                    {
                        UpdateJson(commandExecutor, "DeploymentProcess", deploymentProcessRecord.Id, JsonConvert.SerializeObject(deploymentProcess, JsonSettings));

                        // The pattern checks skip a strategy or package entry that is absent or
                        // not an object. A false return from the helper means the referenced
                        // action is not one of this template's actions.
                        if (lazyProjectJson.Value.GetValue("ReleaseCreationStrategy") is Newtonsoft.Json.Linq.JObject releaseCreationStrategy)
                        {
                            if (releaseCreationStrategy.GetValue("ReleaseCreationPackage") is Newtonsoft.Json.Linq.JObject releaseCreationPackageJsObject && UpdatePackageReferenceIdIfMatching(releaseCreationPackageJsObject, deploymentActionMap, lazyProjectRecord.Value.Name, actionTemplateRecord.Name, log))
                            {
                                isProjectJsonChanged = true;
                            }
                        }

                        if (lazyProjectJson.Value.GetValue("VersioningStrategy") is Newtonsoft.Json.Linq.JObject versioningStrategy)
                        {
                            if (versioningStrategy.GetValue("DonorPackage") is Newtonsoft.Json.Linq.JObject donorPackageJsObject && UpdatePackageReferenceIdIfMatching(donorPackageJsObject, deploymentActionMap, lazyProjectRecord.Value.Name, actionTemplateRecord.Name, log))
                            {
                                isProjectJsonChanged = true;
                            }
                        }

                        // Each channel of the project is parsed and its rules scanned, but only
                        // channels where at least one reference was rewritten are written back.
                        foreach (var channelDataRecord in lazyChannelRecords.Value)
                        {
                            var hasChannelChanged = false;
                            dynamic channel = JsonConvert.DeserializeObject(channelDataRecord.Json, JsonSettings);
                            foreach (var rule in channel.Rules ?? Enumerable.Empty<dynamic>())
                            {
                                foreach (var deploymentActionPackage in rule.DeploymentActionPackages ?? Enumerable.Empty<dynamic>())
                                {
                                    if (UpdatePackageReferenceIdIfMatching(deploymentActionPackage, deploymentActionMap, lazyProjectRecord.Value.Name, actionTemplateRecord.Name, log))
                                    {
                                        hasChannelChanged = true;
                                    }
                                }
                            }

                            if (hasChannelChanged)
                            {
                                UpdateJson(commandExecutor, "Channel", channelDataRecord.Id, JsonConvert.SerializeObject(channel, JsonSettings));
                            }
                        }

                        // The project is saved once, after both strategies and all channels have
                        // been processed, because both edits share the same parsed object.
                        if (isProjectJsonChanged)
                        {
                            UpdateJson(commandExecutor, "Project", lazyProjectRecord.Value.Id, JsonConvert.SerializeObject(lazyProjectJson.Value, JsonSettings));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Translates one reference made of a DeploymentActionId and a PackageReferenceId. It
        /// returns false when the action is not in the map, true after rewriting, and throws when a
        /// template action's reference cannot be resolved, which stops the whole upgrade.
        /// </summary>
        static bool UpdatePackageReferenceIdIfMatching(Newtonsoft.Json.Linq.JObject deploymentActionPackage, IDictionary<string, DeploymentAction> deploymentActionMap, string projectName, string templateName, DbUp.Engine.Output.IUpgradeLog log)
        {
            // Value<string> returns null for a missing key, and a null action id makes
            // Dictionary.TryGetValue throw ArgumentNullException.
            var deploymentActionId = deploymentActionPackage.Value<string>("DeploymentActionId");
            var packageReferenceId = deploymentActionPackage.Value<string>("PackageReferenceId");
            if (!deploymentActionMap.TryGetValue(deploymentActionId, out var deploymentAction))
            {
                return false;
            }

            // Old ids are compared case-insensitively. SingleOrDefault throws if two references of
            // the action share the same old id.
            var newPackageReferenceId = deploymentAction.PackageReferences.SingleOrDefault(pkg => pkg.OriginalId != null && pkg.OriginalId.Equals(packageReferenceId, StringComparison.OrdinalIgnoreCase))?.NewId;
            if (newPackageReferenceId == null) // if no match found on package reference id, single step will have a single package reference; 
            {
                // Fallback for references whose stored id does not match. For example, if an
                // action has one package whose old Id was null and whose new id is X, a reference
                // storing "" resolves to X. With zero or several references it stays null.
                newPackageReferenceId = deploymentAction.PackageReferences.Count == 1 ? deploymentAction.PackageReferences[0].NewId : null;
            }

            if (string.IsNullOrEmpty(newPackageReferenceId))
            {
                // Both logged and thrown, so the upgrade log shows a short message while the
                // exception carries the action, project and template names.
                log.LogError(
                    "Could not synchronise action-template package IDs.  Please contact Octopus Deploy support.");
                throw new Exception(
                    $"Could not synchronize package ID's from deployment action '{deploymentAction.Name}' of project '{projectName}' which is based from template '{templateName}'. Please contact Octopus Deploy support.");
            }

            deploymentActionPackage["PackageReferenceId"] = newPackageReferenceId;
            return true;
        }

        /// <summary>
        /// Reads the legacy single-package properties and, when they name a package and no unnamed
        /// package is present, appends a primary package to Packages. It returns true only when it
        /// appended one.
        /// </summary>
        static bool EnsureTemplatePackageFromPropertiesIsInPackagesCollection(DataRecord actionTemplateRecord, Newtonsoft.Json.Linq.JObject actionTemplate)
        {
            // Properties are copied into a case-insensitive dictionary, so the key lookups below
            // ignore case. A missing Properties value gives null and returns false.
            var properties = ((Newtonsoft.Json.Linq.JObject)actionTemplate["Properties"])?.ToObject<Script0133PropertiesDictionary>(Newtonsoft.Json.JsonSerializer.Create(JsonSettings));
            // A blank or absent package-id property means there is no legacy package to move.
            if (properties == null ||
                !properties.TryGetValue("Octopus.Action.Package.PackageId", out var packageId) ||
                string.IsNullOrWhiteSpace(packageId?.Value))
            {
                return false;
            }

            properties.TryGetValue("Octopus.Action.Package.FeedId", out var feedId);
            properties.TryGetValue("Octopus.Action.Package.DownloadOnTentacle", out var shouldDownloadOnTentacle);

            if (!actionTemplate.TryGetValue("Packages", out _))
            {
                // Creates the array when absent so the cast below always finds a JArray. A
                // Packages value that is present but null is not replaced here.
                actionTemplate["Packages"] = new Newtonsoft.Json.Linq.JArray();
            }

            var packages = (Newtonsoft.Json.Linq.JArray)actionTemplate.GetValue("Packages");

            // A package with an empty or missing name already counts as the primary package, so
            // none is added and the method reports no change.
            if (packages.Children().Any(package => string.IsNullOrEmpty(package.Value<string>("Name"))))
            {
                return false;
            }

            // Uses the five-argument constructor with the hashed id, an empty name and the legacy
            // values. A missing feed property becomes an empty FeedId, replacing the default the
            // parameterless constructor sets.
            var package = new Script0133PackageReference(GenerateId(actionTemplateRecord, ""), "", packageId.Value, feedId?.Value ?? "", ConvertDownloadOnTentacleToAcquisitionLocation(shouldDownloadOnTentacle?.Value));
            packages.Add(Newtonsoft.Json.Linq.JObject.FromObject(package, Newtonsoft.Json.JsonSerializer.Create(JsonSettings)));

            return true;
        }

        /// <summary>
        /// Maps the legacy download flag to an acquisition location name. Blank or "False" gives
        /// Server, "True" gives ExecutionTarget, and any other text, including "true" in lower
        /// case, is returned unchanged.
        /// </summary>
        static string ConvertDownloadOnTentacleToAcquisitionLocation(string shouldDownloadOnTentacle)
        {
            if (string.IsNullOrWhiteSpace(shouldDownloadOnTentacle))
            {
                return Script0133PackageAcquisitionLocation.Server.ToString();
            }

            switch (shouldDownloadOnTentacle)
            {
                case "False":
                    return Script0133PackageAcquisitionLocation.Server.ToString();
                case "True":
                    return Script0133PackageAcquisitionLocation.ExecutionTarget.ToString();
                default:
                    return shouldDownloadOnTentacle;
            }
        }

        /// <summary>
        /// The fetch methods and UpdateJson are protected virtual, so a subclass can replace
        /// database access. Each maps columns by position in the SELECT order.
        /// </summary>
        protected virtual IEnumerable<DataRecord> FetchActionTemplates(Core.Initialization.IDbCommandExecutor commandExecutor)
        {
            return commandExecutor.Stream("SELECT [Id], [Name], [JSON] FROM dbo.[ActionTemplate]", row => new DataRecord
            {
                Id = (string)row[0],
                Name = (string)row[1],
                Json = (string)row[2],
            });
        }

        protected virtual IEnumerable<DataRecord> FetchActionTemplateVersions(Core.Initialization.IDbCommandExecutor commandExecutor, string actionTemplateId)
        {
            return commandExecutor.Stream("SELECT [Id], [Name], [JSON] FROM dbo.[ActionTemplateVersion] WHERE [LatestActionTemplateId] = @actionTemplateId", row => new DataRecord
            {
                Id = (string)row[0],
                Name = (string)row[1],
                Json = (string)row[2],
            }, new Dictionary<string, object> { { "actionTemplateId", actionTemplateId } });
        }

        protected virtual IEnumerable<DeploymentProcessDataRecord> FetchDeploymentProcesses(Core.Initialization.IDbCommandExecutor commandExecutor, string actionTemplateId)
        {
            // Only processes with IsFrozen = 0 are returned, so frozen ones keep their old package
            // ids.
            return commandExecutor.Stream("SELECT [Id], [OwnerId], [JSON] FROM dbo.[DeploymentProcess] WHERE [IsFrozen] = 0 AND [JSON] LIKE @actionTemplateIdPattern", row => new DeploymentProcessDataRecord
            {
                Id = (string)row[0],
                ProjectId = (string)row[1],
                Json = (string)row[2],
            }, new Dictionary<string, object> { { "actionTemplateIdPattern", "%" + actionTemplateId + "%" } });
        }

        protected virtual DataRecord FetchProject(Core.Initialization.IDbCommandExecutor commandExecutor, string projectId)
        {
            // First() throws when no project row has the process's owner id, which aborts the
            // script.
            return commandExecutor.Stream("SELECT [Id], [Name], [JSON] FROM dbo.[Project] WHERE [Id] = @projectId", row => new DataRecord
            {
                Id = (string)row[0],
                Name = (string)row[1],
                Json = (string)row[2],
            }, new Dictionary<string, object> { { "projectId", projectId } }).First();
        }

        protected virtual IEnumerable<DataRecord> FetchChannelDataRecords(Core.Initialization.IDbCommandExecutor commandExecutor, string projectId)
        {
            return commandExecutor.Stream("SELECT [Id], [Name], [JSON] FROM [dbo].[Channel] WHERE [ProjectId] = @projectId", row => new DataRecord()
            {
                Id = (string)row[0],
                Name = (string)row[1],
                Json = (string)row[2],
            }, new Dictionary<string, object> { { "projectId", projectId } });
        }

        /// <summary>
        /// Every write in Execute goes through here, replacing the JSON of one row identified by
        /// table name and Id.
        /// </summary>
        protected virtual void UpdateJson(Core.Initialization.IDbCommandExecutor commandExecutor, string table, string id, string json)
        {
            commandExecutor.UpdateJson(table, id, json);
        }

        /// <summary>
        /// Hashes the UTF-8 bytes of the template name followed directly by the package name with
        /// MD5, then renders the 16 bytes as 32 lowercase hex digits. For template "Deploy Web" and
        /// package "site" the input is "Deploy Website". The same names always give the same id,
        /// and a rename changes it.
        /// </summary>
        static string GenerateId(DataRecord actionTemplateDataRecord, string packageName)
        {
            var digest = new Org.BouncyCastle.Crypto.Digests.MD5Digest();
            var bytes = System.Text.Encoding.UTF8.GetBytes(actionTemplateDataRecord.Name + packageName);
            digest.BlockUpdate(bytes, 0, bytes.Length);
            var output = new byte[digest.GetDigestSize()];
            digest.DoFinal(output, 0);
            return BitConverter.ToString(output).Replace("-", "").ToLower();
        }

        /// <summary>
        /// Only the names are used: ToString turns a member into the string stored in
        /// AcquisitionLocation.
        /// </summary>
        enum Script0133PackageAcquisitionLocation
        {
            Server,
            ExecutionTarget,
            NotAcquired
        }

        /// <summary>
        /// Local package model, used to build the JSON of the primary package added to a template's
        /// Packages array.
        /// </summary>
        class Script0133PackageReference
        {
            public Script0133PackageReference(string name, string packageId, string feedId, Script0133PackageAcquisitionLocation acquisitionLocation)
                : this(name, packageId, feedId, acquisitionLocation.ToString())
            {
            }

            public Script0133PackageReference(string name, string packageId, string feedId, string acquisitionLocation)
                : this(null, name, packageId, feedId, acquisitionLocation)
            {
            }

            /// <summary>
            /// Marked for deserialization because Id has no setter. A null or empty id keeps the
            /// random Guid from the parameterless constructor, and a null name becomes empty.
            /// </summary>
            [Newtonsoft.Json.JsonConstructor]
            public Script0133PackageReference(string id, string name, string packageId, string feedId, string acquisitionLocation)
                : this()
            {
                if (!string.IsNullOrEmpty(id))
                {
                    this.Id = id;
                }
                PackageId = packageId;
                FeedId = feedId;
                AcquisitionLocation = acquisitionLocation;
                Name = name ?? string.Empty;
            }

            /// <summary>
            /// The null passes to the name parameter, so packages built this way are primary
            /// packages.
            /// </summary>
            public Script0133PackageReference(string packageId, string feedId, Script0133PackageAcquisitionLocation acquisitionLocation)
                : this(null, packageId, feedId, acquisitionLocation)
            {
            }

            public Script0133PackageReference(string packageId, string feedId, string acquisitionLocation)
                : this(null, packageId, feedId, acquisitionLocation)
            {
            }

            /// <summary>
            /// Uses Server as the acquisition location, combined with the given feed.
            /// </summary>
            public Script0133PackageReference(string packageId, string feedId)
                : this(packageId, feedId, Script0133PackageAcquisitionLocation.Server)
            {
            }

            public Script0133PackageReference(string id)
                : this()
            {
                if (!string.IsNullOrEmpty(id))
                {
                    this.Id = id;
                }
            }

            public string Name { get; set; } = string.Empty;

            public string PackageId { get; set; } = string.Empty;
            public string AcquisitionLocation { get; set; } = string.Empty;

            /// <summary>
            /// Every constructor path runs this first, so each instance starts with a random Guid
            /// Id, an empty Properties dictionary and the built-in feed, until a later constructor
            /// body overwrites them.
            /// </summary>
            public Script0133PackageReference()
            {
                this.Id = Guid.NewGuid().ToString();
                this.Properties = new Dictionary<string, string>();
                FeedId = "feeds-builtin";
            }

            public string Id { get; }

            public string FeedId { get; set; }

            /// <summary>
            /// Replace makes the deserializer assign a new dictionary rather than add entries to
            /// the one created by the constructor.
            /// </summary>
            [Newtonsoft.Json.JsonProperty(ObjectCreationHandling = Newtonsoft.Json.ObjectCreationHandling.Replace)]
            public IDictionary<string, string> Properties { get; private set; }

            /// <summary>
            /// Excluded from JSON. An empty name marks the primary package, as in the empty-name
            /// checks in EnsureTemplatePackageFromPropertiesIsInPackagesCollection.
            /// </summary>
            [Newtonsoft.Json.JsonIgnore]
            public bool IsPrimaryPackage => Name == "";

            public Script0133PackageReference Clone()
            {
                // The copy keeps the same Id and gets its own Properties dictionary, so editing
                // one instance's properties does not affect the other.
                return new Script0133PackageReference(this.Id, Name, PackageId, FeedId, AcquisitionLocation)
                {
                    Properties = new Dictionary<string, string>(this.Properties)
                };
            }

            /// <summary>
            /// Named packages match case-insensitively, while the primary package matches only a
            /// null or empty name.
            /// </summary>
            public bool NameMatches(string name)
            {
                if (Name != "")
                    return Name.Equals(name, StringComparison.OrdinalIgnoreCase);

                return string.IsNullOrEmpty(name);
            }
        }

        /// <summary>
        /// JsonDictionary makes the deserializer treat this as a dictionary of property values. The
        /// parameterless constructor gives case-insensitive keys.
        /// </summary>
        [Newtonsoft.Json.JsonDictionary]
        class Script0133PropertiesDictionary : Dictionary<string, Script0133PropertyValue>
        {
            public Script0133PropertiesDictionary(IDictionary<string, Script0133PropertyValue> values)
                : base(values, StringComparer.OrdinalIgnoreCase)
            {
            }

            [Newtonsoft.Json.JsonConstructor]
            public Script0133PropertiesDictionary()
                : base(StringComparer.OrdinalIgnoreCase)
            {
            }

            /// <summary>
            /// Instances built from several dictionaries use the default comparer of the merged
            /// dictionary, so their keys are case-sensitive, unlike the other constructors.
            /// </summary>
            public Script0133PropertiesDictionary(params IDictionary<string, Script0133PropertyValue>[] propertiesDictionaries)
                : base(Merge(propertiesDictionaries))
            {
            }

            /// <summary>
            /// For a key present in several dictionaries, the value from the earliest dictionary in
            /// the array wins. For example, merging {A:1} then {A:2} gives A:1.
            /// </summary>
            static IDictionary<TKey, TValue> Merge<TKey, TValue>(IDictionary<TKey, TValue>[] dictionaries)
            {
                return dictionaries.SelectMany(dict => dict)
                    .ToLookup(pair => pair.Key, pair => pair.Value)
                    .ToDictionary(group => group.Key, group => group.First());
            }
        }

        class Script0133PropertyValue : IEquatable<Script0133PropertyValue>
        {
            /// <summary>
            /// A null value is stored as the empty string, so Value is never null and HasValue is
            /// false for both null and "".
            /// </summary>
            public Script0133PropertyValue(string value, bool isSensitive = false)
            {
                Value = value ?? string.Empty;
                IsSensitive = isSensitive;
            }

            public string Value { get; }
            public bool IsSensitive { get; }

            public bool HasValue => !string.IsNullOrEmpty(Value);

            public bool Equals(Script0133PropertyValue? other)
            {
                if (other == null)
                    return false;

                if (ReferenceEquals(this, other))
                    return true;

                // Two values are equal only when both the text, compared ordinally, and the
                // sensitivity flag agree.
                return string.Equals(Value, other.Value) && IsSensitive.Equals(other.IsSensitive);
            }

            public override bool Equals(object? obj)
            {
                if (obj == null)
                    return false;

                if (ReferenceEquals(this, obj))
                    return true;

                if (obj.GetType() != GetType())
                    return false;

                return Equals((Script0133PropertyValue)obj);
            }

            public override int GetHashCode()
            {
                // Combines the text hash, multiplied by 397, with the flag's hash, so equal values
                // always produce equal hash codes.
                return ((Value != null ? Value.GetHashCode() : 0) * 397) ^ IsSensitive.GetHashCode();
            }

            public static bool operator ==(Script0133PropertyValue? left, Script0133PropertyValue? right)
            {
                return object.Equals(left, right);
            }

            public static bool operator !=(Script0133PropertyValue? left, Script0133PropertyValue? right)
            {
                return !object.Equals(left, right);
            }

            public static explicit operator string?(Script0133PropertyValue? v)
            {
                return v?.Value;
            }

            public static explicit operator Script0133PropertyValue(string? v)
            {
                return new Script0133PropertyValue(v);
            }

            /// <summary>
            /// Uses DateTime.ToString without a format, so the stored text depends on the current
            /// culture.
            /// </summary>
            public static explicit operator Script0133PropertyValue(DateTime v)
            {
                return new Script0133PropertyValue(v.ToString());
            }

            public override string ToString()
            {
                return Value;
            }

            public Script0133PropertyValue Clone()
            {
                return new Script0133PropertyValue(Value, IsSensitive);
            }
        }
    }
}
