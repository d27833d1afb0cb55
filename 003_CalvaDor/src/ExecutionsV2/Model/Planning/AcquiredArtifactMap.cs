/*
 * Records which packages or Git resources each action has acquired and turns each record into
 * scoped variables. Server-stored packages are keyed by action and reference name, and
 * machine-staged packages also carry the machine id in their key. The Set overloads store the
 * package entry and queue a path variable plus any additional variables in Variables. They also
 * copy non-sensitive values into PackageAcquisitionInformation, keyed by action or by action and
 * deployment target. ContributeVariables later drains the queue into a VariableCollection, and
 * ForgetPackagesForMachine moves staged entries into ForgottenPackages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Octopus.CoreUtilities.Extensions;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.Extensibility.EqualityComparers;
using Octopus.Variables;
using Octopus.Variables.Special;
using Octopus.Versioning;
using Serilog;

namespace CalvaDor.ExecutionsV2.Model.Planning
{
    /// <summary>
    /// Tracks packages and Git resources acquired for deployment steps, on the server and per
    /// target machine, and queues the package variables they produce. Public members take the sync
    /// lock.
    /// </summary>
    [GenerateIDeepCloneable]
    [GenerateIEquatable]
    public abstract partial class AcquiredArtifactMap : IDeepCloneable<AcquiredArtifactMap>, IEquatable<AcquiredArtifactMap>
    {
        /// <summary>
        /// One lock guards every collection; the private helpers below take no lock and rely on
        /// their public callers already holding it.
        /// </summary>
        private readonly object sync = new();

        /// <summary>
        /// Keys come from Key.CreateKey and compare case-insensitively, e.g. action "A1", machine
        /// "M2", reference "web" gives "A1/M2/web"; a null machine gives the server-style "A1/web".
        /// </summary>
        [DeepCloner<StringKeyDictionaryCloner<StagedPackage>, Dictionary<string, StagedPackage>>]
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Reuse)]
        [Obsolete("Persistance only")]
        public Dictionary<string, StagedPackage> StagedPackages { get; } = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Machine id to the set of staged packages recorded by RequiresReleasing;
        /// ForgetPackagesForMachine removes entries from these sets.
        /// </summary>
        [DeepCloner<StringKeyHashSetDictionaryCloner<StagedPackage>, Dictionary<string, HashSet<StagedPackage>>>]
        [EqualityComparer<StringKeyHashSetEqualityComparer<StagedPackage>, Dictionary<string, HashSet<StagedPackage>>>]
        public Dictionary<string, HashSet<StagedPackage>> StagedPackagesByMachine { get; } = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Keys have no machine part: "actionId" or "actionId/referenceName".
        /// </summary>
        [DeepCloner<StringKeyDictionaryCloner<StoredPackage>, Dictionary<string, StoredPackage>>]
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Reuse)]
        [Obsolete("Persistance only")]
        public Dictionary<string, StoredPackage> ServerPackages { get; } = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Receives entries removed by ForgetPackagesForMachine under their original staged key,
        /// and still counts in GetUniqueAcquiredPackageIds.
        /// </summary>
        [DeepCloner<StringKeyDictionaryCloner<StagedPackage>, Dictionary<string, StagedPackage>>]
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Reuse)]
        [Obsolete("Persistance only")]
        public Dictionary<string, StagedPackage> ForgottenPackages { get; } = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Pending variables queued by the Set overloads; ContributeVariables empties this list.
        /// </summary>
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Reuse)]
        [Obsolete("Persistance only")]
        public List<VariableDeclaration> Variables { get; } = new();

        /// <summary>
        /// Keyed by "actionId" or "actionId/deploymentTargetId"; unlike the package dictionaries
        /// this one uses the default case-sensitive comparer, and each list holds at most one
        /// record per reference id.
        /// </summary>
        [DeepCloner<StringKeyCollectionDictionaryCloner<PackageAcquisitionInformation>, Dictionary<string, ICollection<PackageAcquisitionInformation>>>]
        [EqualityComparer<StringKeyCollectionEqualityComparer<PackageAcquisitionInformation>, Dictionary<string, ICollection<PackageAcquisitionInformation>>>]
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Reuse)]
        [Obsolete("Persistance only")]
        public Dictionary<string, ICollection<PackageAcquisitionInformation>> PackageAcquisitionInformation { get; } = new();

        /// <summary>
        /// ArtifactType chooses which special variable family GetPackagePathVariableName uses.
        /// </summary>
        protected AcquiredArtifactMap(ArtifactType artifactType)
        {
            ArtifactType = artifactType;
        }

        public ArtifactType ArtifactType { get; }

        /// <summary>
        /// A blank reference name maps to the current-deployment package file path whatever the
        /// artifact type; otherwise the name goes through the Packages or GitResources
        /// original-path variable, and any other ArtifactType throws.
        /// </summary>
        protected string GetPackagePathVariableName(ActionPackageReferenceName actionPackageReference)
            => string.IsNullOrWhiteSpace(actionPackageReference.PackageReferenceName)
                   ? SpecialVariables.Tentacle.CurrentDeployment.PackageFilePath
                   : ArtifactType switch
                   {
                       ArtifactType.Package => SpecialVariables.Action.Packages.OriginalPath(actionPackageReference.PackageReferenceName),
                       ArtifactType.GitResource => SpecialVariables.Action.GitResources.OriginalPath(actionPackageReference.PackageReferenceName),
                       _ => throw new Exception("Unknown artifact type: " + ArtifactType)
                   };

        /// <summary>
        /// The plain action id is used as the key, so this only finds a package stored for a
        /// reference with an empty name, since named references are stored as "actionId/name".
        /// </summary>
        public bool TryGetDefaultPackageForAction(string actionId, out StoredPackage storedPackage)
        {
            lock (sync)
            {
                return ServerPackages.TryGetValue(actionId, out storedPackage);
            }
        }

        /// <summary>
        /// The key "actionId/machineId" likewise matches only a staged entry whose reference name
        /// was empty.
        /// </summary>
        public bool TryGetDefaultPackageForAction(string actionId, string machineId, out StagedPackage stagedPackage)
        {
            lock (sync)
            {
                return StagedPackages.TryGetValue(Key.CreateKey(actionId, machineId), out stagedPackage);
            }
        }

        /// <summary>
        /// Returns an empty sequence rather than null when nothing was recorded for the key, and
        /// otherwise a copy taken under the lock. A blank machineId falls back to the plain actionId
        /// key.
        /// </summary>
        public IEnumerable<PackageAcquisitionInformation> GetPackageAcquisitionInformationForAction(string actionId, string machineId)
        {
            // Built before taking the lock because it reads no shared state.
            var key = BuildPackageAcquisitionInformationKey(actionId, machineId);

            lock (sync)
            {
                if (!PackageAcquisitionInformation.TryGetValue(key, out var packageAcquisitionListForKey))
                {
                    return Enumerable.Empty<PackageAcquisitionInformation>();
                }

                // Deep clones are returned so callers cannot change the shared records once the
                // lock is released.
                return packageAcquisitionListForKey.Select(x => x.DeepClone()).ToList();
            }
        }

        /// <summary>
        /// Queues only the additional variables; no package entry or path variable is written.
        /// </summary>
        public void Set(ActionPackageReferenceName actionPackageReference, Dictionary<string, PropertyValue>? additionalVariables = null)
        {
            lock (sync)
            {
                SetAdditionalVariables(actionPackageReference, additionalVariables);
            }
        }

        public void Set(ActionPackageReferenceName actionPackageReference,
                        StoredPackage package,
                        Dictionary<string, PropertyValue>? additionalVariables = null)
        {
            lock (sync)
            {
                var key = Key.CreateKey(actionPackageReference);
                // Overwrites any earlier server package stored for the same action and reference
                // name.
                ServerPackages[key] = package;

                // Uses the server-side FullPath; an empty path queues nothing.
                AddPackagePathVariable(actionPackageReference, package.FullPath);
                SetAdditionalVariables(actionPackageReference, additionalVariables);
            }
        }

        /// <summary>
        /// Staged overload: records a package placed on a machine and, when deploymentTargetIds is
        /// given, also queues per-target copies of its variables.
        /// </summary>
        public void Set(ActionPackageReferenceName actionPackageReference,
                        StagedPackage package,
                        string? machineId,
                        IReadOnlyCollection<string>? deploymentTargetIds = null,
                        Dictionary<string, PropertyValue>? additionalVariables = null,
                        ILogger? logger = null,
                        ModellingExecutionId? executionId = null,
                        string? machineName = null)
        {
            lock (sync)
            {
                // A null machineId gives a key without the machine part, the same shape as a
                // server key.
                var key = Key.CreateKey(actionPackageReference, machineId);
                StagedPackages[key] = package;

                logger?.Verbose("Setting package variables: {DeploymentId}, {ActionId}, {PackageId}, {Version}, {PackagePath}, {MachineId} {MachineName} ({InContextOf})",
                                executionId,
                                actionPackageReference.ActionId,
                                package.PackageId,
                                package.Version,
                                package.FullPathOnRemoteMachine,
                                machineId,
                                machineName,
                                deploymentTargetIds);

                // Uses the path on the remote machine, and AddPackagePathVariable adds one
                // deployment-scoped copy per target id.
                AddPackagePathVariable(actionPackageReference, package.FullPathOnRemoteMachine, deploymentTargetIds);
                // Action-scoped additional variables are queued first, then the loop below queues
                // a deployment-scoped copy for each target id.
                SetAdditionalVariables(actionPackageReference, additionalVariables);
                
                if (deploymentTargetIds.IsNullOrEmpty()) return;
                foreach (var targetId in deploymentTargetIds!)
                {
                    SetAdditionalVariables(actionPackageReference, additionalVariables, deploymentTargetId: targetId);
                }
            }
        }

        /// <summary>
        /// Lazily creates the machine's set with StagedPackageComparer, so a package that comparer
        /// considers equal to one already present is not added twice.
        /// </summary>
        public void RequiresReleasing(StagedPackage package, string machineId)
        {
            lock (sync)
            {
                StagedPackagesByMachine.TryGetValue(machineId, out var packagesForMachine);
                if (packagesForMachine == null)
                {
                    StagedPackagesByMachine[machineId] = new(new StagedPackageComparer()) { package };
                    return;
                }

                packagesForMachine.Add(package);
            }
        }

        void AddPackagePathVariable(ActionPackageReferenceName actionPackageReference, string packagePath, IReadOnlyCollection<string>? deploymentTargetIds = null)
        {
            // An empty path produces neither a variable nor an acquisition record.
            if (string.IsNullOrEmpty(packagePath)) return;

            var variableName = GetPackagePathVariableName(actionPackageReference);
            var value = packagePath;
            var isSensitive = false;
            // The base variable is scoped only to the action and is never sensitive.
            var scopeSpecification = new ScopeSpecificationBuilder { { ScopeField.Action, new ScopeValue(actionPackageReference.ActionId) } };
            var actionScopeVariable = new VariableDeclaration(variableName, value, isSensitive, scopeSpecification);
            Variables.Add(actionScopeVariable);

            // Records the path under the action-only key, with no target.
            AddPackageAcquisitionInformation(actionPackageReference, null, "PackagePath", new(packagePath));

            if (deploymentTargetIds.IsNullOrEmpty()) return;

            // If deploymentTargetIds aren't empty, the package was staged for deployment(s). To ensure the deployment scoped variables override the action scoped
            // variables we duplicate and set the scope for the additional package variables.

            foreach (var deploymentTargetId in deploymentTargetIds!)
            {
                // Each copy keeps the action scope and adds the Deployment scope for one target,
                // so it ranks as the more specific variable.
                var targetScopedVariable = actionScopeVariable.Duplicate(forTarget => { forTarget.SetScopeValue(ScopeField.Deployment, deploymentTargetId); });
                Variables.Add(targetScopedVariable);

                // Also stored under "actionId/targetId" so per-target lookups find the path.
                AddPackageAcquisitionInformation(actionPackageReference, deploymentTargetId, "PackagePath", new(packagePath));
            }
        }

        /// <summary>
        /// Queues one variable per additional entry, scoped to the action and, when
        /// deploymentTargetId is non-empty, also to that deployment.
        /// </summary>
        void SetAdditionalVariables(ActionPackageReferenceName actionPackageReference, Dictionary<string, PropertyValue>? additionalVariables, string? deploymentTargetId = null)
        {
            if (additionalVariables == null)
            {
                return;
            }

            foreach (var (key, value) in additionalVariables)
            {
                // E.g. key "Foo" becomes the Packages prefix for the reference name followed by
                // ".Foo".
                var variableName = SpecialVariables.Action.Packages.Prefix(actionPackageReference.PackageReferenceName) + "." + key;

                var scopeSpecification = new ScopeSpecificationBuilder(ScopeField.Action, new ScopeValue(actionPackageReference.ActionId));
                if (!string.IsNullOrEmpty(deploymentTargetId))
                    scopeSpecification.Add(ScopeField.Deployment, (ScopeValue)deploymentTargetId);

                // The value is passed through as a PropertyValue, so it keeps its own sensitivity
                // setting.
                Variables.Add(new(variableName, value, scopeSpecification.Build()));

                // Mirrors the value into the acquisition records; sensitive values are filtered
                // out there.
                AddPackageAcquisitionInformation(actionPackageReference, deploymentTargetId, key, value);
            }
        }

        /// <summary>
        /// E.g. ("A1", "T9") gives "A1/T9", while a null or whitespace target gives just "A1".
        /// </summary>
        static string BuildPackageAcquisitionInformationKey(string actionId, string? deploymentTargetId)
            => !string.IsNullOrWhiteSpace(deploymentTargetId) ? $"{actionId}/{deploymentTargetId}" : actionId;

        void AddPackageAcquisitionInformation(ActionPackageReferenceName actionPackageReference,
                                              string? deploymentTargetId,
                                              string key,
                                              PropertyValue value)
        {
            // References without a reference id are never recorded, so
            // GetPackageAcquisitionInformationForAction returns nothing for them.
            if (!actionPackageReference.HasReferenceId)
            {
                return;
            }

            // Don't add sensitive package acquisition information to the map
            if (value.IsSensitive)
            {
                return;
            }

            var packageAcquisitionKey = BuildPackageAcquisitionInformationKey(actionPackageReference.ActionId, deploymentTargetId);
            // Creates the list on first use for this action or action/target key.
            if (!PackageAcquisitionInformation.ContainsKey(packageAcquisitionKey))
            {
                PackageAcquisitionInformation[packageAcquisitionKey] = new List<PackageAcquisitionInformation>();
            }

            // Matches the existing record by reference id using ordinal comparison, so repeated
            // calls add keys to the same record.
            var information = PackageAcquisitionInformation[packageAcquisitionKey].FirstOrDefault(x => x.ReferenceId.Equals(actionPackageReference.PackageReferenceReferenceId, StringComparison.Ordinal));

            if (information == null)
            {
                information = new PackageAcquisitionInformation(actionPackageReference.PackageReferenceReferenceId, new Dictionary<string, string>());
                PackageAcquisitionInformation[packageAcquisitionKey].Add(information);
            }

            information.AddAcquisitionInformation(key, value.Value);
        }

        /// <summary>
        /// Returns the union of ids from the staged, server and forgotten entries, compared
        /// case-insensitively, so an id seen at several versions or on several machines appears
        /// once.
        /// </summary>
        public HashSet<string> GetUniqueAcquiredPackageIds()
        {
            lock (sync)
            {
                var packageIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                foreach (var val in StagedPackages.Values)
                {
                    packageIds.Add(val.PackageId);
                }

                foreach (var val in ServerPackages.Values)
                {
                    packageIds.Add(val.PackageId);
                }

                foreach (var val in ForgottenPackages.Values)
                {
                    packageIds.Add(val.PackageId);
                }

                return packageIds;
            }
        }

        /// <summary>
        /// True only if, for every given action, a staged entry with a matching id and version has
        /// a key for that action on this machine. With empty actionIds, All is vacuously true, so
        /// any matching package counts.
        /// </summary>
        public bool HasPackageBeenAcquiredForMachine(string packageId, IVersion packageVersion, string machineId, IEnumerable<string> actionIds)
        {
            lock (sync)
            {
                // Id is compared case-insensitively and version through IVersion.Equals; keys are
                // checked in the next step.
                var matchingPackages = StagedPackages.Where(kvp => kvp.Value.PackageId.Equals(packageId, StringComparison.OrdinalIgnoreCase)
                                                                   && kvp.Value.Version.Equals(packageVersion)).ToList();
                // KeyIsForActionMachine accepts "action/machine" and "action/machine/name", so a
                // match under any reference name satisfies an action.
                return matchingPackages.Any() && actionIds.All(actionId => matchingPackages.Any(kvp => Key.KeyIsForActionMachine(kvp.Key, actionId, machineId)));
            }
        }

        /// <summary>
        /// The queue is copied and cleared under the lock, then logged and added outside it, so
        /// each queued variable is handed over only once and a second call with no new Set calls
        /// adds nothing.
        /// </summary>
        public void ContributeVariables(VariableCollection variableCollection, ILogger? logger = null, ModellingExecutionId? executionId = null)
        {
            VariableDeclaration[] localVariables;

            lock (sync)
            {
                localVariables = Variables.ToArray();
                Variables.Clear();
            }

            foreach (var localVariable in localVariables)
            {
                logger?.Verbose("Contributing package variable: {DeploymentId}, {Value}, {Scope}, {ScopeRank}", executionId, localVariable.Value, localVariable.Scope.ToString(), localVariable.Scope.Rank());
            }

            variableCollection.AddOrReplaceRange(localVariables);
        }

        public void ForgetPackagesForMachine(string actionId, string machineId)
        {
            lock (sync)
            {
                // Keys are copied with ToList because the loop removes from StagedPackages, and
                // removing while enumerating the live key collection would throw.
                var keysToRemove = StagedPackages.Keys.Where(k => Key.KeyIsForActionMachine(k, actionId, machineId)).ToList();
                foreach (var key in keysToRemove)
                {
                    var package = StagedPackages[key];

                    // The entry keeps its original key when it moves.
                    ForgottenPackages[key] = package;
                    StagedPackages.Remove(key);

                    // Removal from the per-machine set uses that set's own comparer.
                    if (StagedPackagesByMachine.ContainsKey(machineId))
                        StagedPackagesByMachine[machineId].Remove(package);
                }
            }
        }

        /// <summary>
        /// Subclasses supply the clone; the protected copy constructor below deep-copies every
        /// collection.
        /// </summary>
        public abstract AcquiredArtifactMap DeepClone();

        /// <summary>
        /// Each collection is deep-copied through its matching cloner, and Variables element by
        /// element, so the copy shares no mutable state with the source; the lock object is new.
        /// </summary>
        protected AcquiredArtifactMap(AcquiredArtifactMap source)
        {
            ArtifactType = source.ArtifactType;
            StagedPackages = source.StagedPackages != null ? StringKeyDictionaryCloner<StagedPackage>.DeepClone(source.StagedPackages) : null;
            StagedPackagesByMachine = source.StagedPackagesByMachine != null ? StringKeyHashSetDictionaryCloner<StagedPackage>.DeepClone(source.StagedPackagesByMachine) : null;
            ServerPackages = source.ServerPackages != null ? StringKeyDictionaryCloner<StoredPackage>.DeepClone(source.ServerPackages) : null;
            ForgottenPackages = source.ForgottenPackages != null ? StringKeyDictionaryCloner<StagedPackage>.DeepClone(source.ForgottenPackages) : null;
            Variables = source.Variables != null ? source.Variables.Select(x => x.DeepClone()).ToList() : null;
            PackageAcquisitionInformation = source.PackageAcquisitionInformation != null ? StringKeyCollectionDictionaryCloner<PackageAcquisitionInformation>.DeepClone(source.PackageAcquisitionInformation) : null;
        }
        
        /// <summary>
        /// Compares ArtifactType and every collection; the lock object plays no part.
        /// </summary>
        public virtual bool Equals(AcquiredArtifactMap? other)
        {
            if (ReferenceEquals(null, other)) return false;
            if (ReferenceEquals(this, other)) return true;

            if (ArtifactType != other.ArtifactType) return false;
            if (!StagedPackages.ReadOnlyDictionariesEqual(other.StagedPackages)) return false;
            if (!StringKeyHashSetEqualityComparer<StagedPackage>.Equals(StagedPackagesByMachine, other.StagedPackagesByMachine)) return false;
            if (!ServerPackages.ReadOnlyDictionariesEqual(other.ServerPackages)) return false;
            if (!ForgottenPackages.ReadOnlyDictionariesEqual(other.ForgottenPackages)) return false;
            if (!Variables.EnumerablesEqual(other.Variables)) return false;
            if (!StringKeyCollectionEqualityComparer<PackageAcquisitionInformation>.Equals(PackageAcquisitionInformation, other.PackageAcquisitionInformation)) return false;

            return true;
        }

        public override bool Equals(object? obj)
        {
            return Equals(obj as AcquiredArtifactMap);
        }

        /// <summary>
        /// Mixes in the same members Equals compares, skipping null collections and null values.
        /// </summary>
        public override int GetHashCode()
        {
            var hashCode = new HashCode();

            hashCode.Add(ArtifactType);
            if (StagedPackages is not null)
            {
                foreach (var kvp in StagedPackages)
                {
                    hashCode.Add(kvp.Key);
                    if (kvp.Value is not null)
                        hashCode.Add(kvp.Value);
                }
            }
            if (StagedPackagesByMachine is not null)
            {
                hashCode.Add(StringKeyHashSetEqualityComparer<StagedPackage>.GetHashCode(StagedPackagesByMachine));
            }
            if (ServerPackages is not null)
            {
                foreach (var kvp in ServerPackages)
                {
                    hashCode.Add(kvp.Key);
                    if (kvp.Value is not null)
                        hashCode.Add(kvp.Value);
                }
            }
            if (ForgottenPackages is not null)
            {
                foreach (var kvp in ForgottenPackages)
                {
                    hashCode.Add(kvp.Key);
                    if (kvp.Value is not null)
                        hashCode.Add(kvp.Value);
                }
            }
            if (Variables is not null)
            {
                foreach (var x in Variables)
                {
                    if (x is not null)
                        hashCode.Add(x);
                }
            }
            if (PackageAcquisitionInformation is not null)
            {
                hashCode.Add(StringKeyCollectionEqualityComparer<PackageAcquisitionInformation>.GetHashCode(PackageAcquisitionInformation));
            }

            return hashCode.ToHashCode();
        }

        /// <summary>
        /// Builds and matches the string keys used by StagedPackages and ServerPackages.
        /// </summary>
        static class Key
        {
            /// <summary>
            /// E.g. ("A1", machine "M2", name "web") gives "A1/M2/web"; no machine and an empty
            /// name gives "A1".
            /// </summary>
            public static string CreateKey(ActionPackageReferenceName actionPackageReferenceName, string? machineId = null)
            {
                var key = machineId != null ? CreateKey(actionPackageReferenceName.ActionId, machineId) : actionPackageReferenceName.ActionId;
                var referenceName = !string.IsNullOrEmpty(actionPackageReferenceName.PackageReferenceName) ? "/" + actionPackageReferenceName.PackageReferenceName : "";
                return key + referenceName;
            }

            public static string CreateKey(string actionId, string machineId)
            {
                return $"{actionId}/{machineId}";
            }

            /// <summary>
            /// "A1/M2/web" matches ("A1", "M2"), but "A1/M20" does not, because the prefix must be
            /// followed by "/" or end the key.
            /// </summary>
            public static bool KeyIsForActionMachine(string key, string actionId, string machineId)
            {
                var prefix = CreateKey(actionId, machineId);
                return key.Equals(prefix, StringComparison.OrdinalIgnoreCase)
                       || key.StartsWith(prefix + "/", StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
