/*
 * Records where acquired packages live for each deployment action, both copies kept on the server
 * and copies staged on target machines, and turns each record into a scoped package-path variable.
 * Set stores the package under its key and appends a variable declaration, while Get looks the
 * package up and throws KeyNotFoundException when it is absent. One lock object guards both stores
 * and the declaration list. The three collections are exposed to Json.NET so that the whole map
 * can be written out and filled back in.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using NuGet;
using Octopus.Core.Model.Variables;
using Octopus.Core.Packages;
using Octopus.Variables;
using Octopus.Variables.Special;
using Octopus.Client.Model;

namespace CalvaDor.Orchestration.Deploy.Acquire
{
    public class AcquiredPackageMap : IContributeVariables
    {
        /// <summary>
        /// Keyed by the combined action/machine string from NormalizeId, compared without regard to
        /// case.
        /// </summary>
        readonly Dictionary<string, StagedPackage> stagedPackages = new Dictionary<string, StagedPackage>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keyed by action id alone, also compared without regard to case.
        /// </summary>
        readonly Dictionary<string, StoredPackage> serverPackages = new Dictionary<string, StoredPackage>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Set only appends to this list and nothing shown removes from it, so replacing a package
        /// under an existing key leaves the earlier declaration here as well.
        /// </summary>
        readonly ICollection<VariableDeclaration> variables = new List<VariableDeclaration>(); 
        readonly object sync = new object();

        /// <summary>
        /// The property has no setter, so Reuse makes Json.NET fill the existing readonly
        /// dictionary on load, keeping its case-insensitive comparer, rather than assigning a new
        /// one.
        /// </summary>
        [Obsolete("Persistance only"), JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Reuse)]
        public Dictionary<string, StagedPackage> StagedPackages
        {
            get { return stagedPackages; }
        }

        [Obsolete("Persistance only"), JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Reuse)]
        public Dictionary<string, StoredPackage> ServerPackages
        {
            get { return serverPackages; }
        }

        [Obsolete("Persistance only"), JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Reuse)]
        public ICollection<VariableDeclaration> Variables
        {
            get { return variables; }
        }

        public StoredPackage Get(string actionId)
        {
            lock (sync)
            {
                StoredPackage package;
                if (!serverPackages.TryGetValue(actionId, out package))
                {
                    throw new KeyNotFoundException($"No package for the action '{actionId}' on the server was acquired.");
                }
                return package;
            }
        }

        public StagedPackage Get(string actionId, string machineId)
        {
            lock (sync)
            {
                StagedPackage package;
                // Looks up by the combined key, so the same action and machine pair written in any
                // letter case finds the entry.
                if (!stagedPackages.TryGetValue(NormalizeId(actionId, machineId), out package))
                {
                    throw new KeyNotFoundException($"No package for the action '{actionId}' and machine '{machineId}' was acquired.");
                }
                return package;
            }
        }

        public void Set(string actionId, StoredPackage package)
        {
            lock (sync)
            {
                serverPackages[actionId] = package;
                // The path is scoped by action only, while the staged overload below scopes by
                // both action and machine.
                variables.Add(new VariableDeclaration(SpecialVariables.Tentacle.CurrentDeployment.PackageFilePath, package.FullPath, false, new ScopeSpecification { { ScopeField.Action, new ScopeValue(actionId) } }));
            }
        }

        public void Set(string actionId, string machineId, StagedPackage package)
        {
            lock (sync)
            {
                stagedPackages[NormalizeId(actionId, machineId)] = package;
                variables.Add(new VariableDeclaration(SpecialVariables.Tentacle.CurrentDeployment.PackageFilePath, package.FullPathOnRemoteMachine, false, new ScopeSpecification { { ScopeField.Action, new ScopeValue(actionId) }, { ScopeField.Machine, new ScopeValue(machineId) } }));
            }
        }

        /// <summary>
        /// Merges ids from both stores into a case-insensitive set, so a package acquired for
        /// several actions or machines appears once.
        /// </summary>
        public HashSet<string> GetUniquePackageIds()
        {
            lock (sync)
            {
                var uniqueIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var package in stagedPackages.Values)
                {
                    uniqueIds.Add(package.Package.PackageId);
                }
                foreach (var package in serverPackages.Values)
                {
                    uniqueIds.Add(package.PackageId);
                }
                return uniqueIds;
            }
        }
        
        /// <summary>
        /// Adds every declaration collected so far by the Set calls.
        /// </summary>
        public void ContributeVariables(VariableCollection variables)
        {
            variables.AddRange(this.variables);
        }

        /// <summary>
        /// For action "Actions-1" and machine "Machines-2", the key is "Actions-1/Machines-2".
        /// </summary>
        static string NormalizeId(string actionId, string machineId)
        {
            return actionId + "/" + machineId;
        }
    }
}
