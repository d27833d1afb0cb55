/*
 * Records, under one lock, which package was staged for each action and machine pair, since
 * acquisition tasks fill it concurrently. Each Set stores the package under a combined key and
 * also declares a PackageFilePath variable scoped to that action and machine. ContributeVariables
 * later hands those declarations to a variable collection.
 */
using System;
using System.Collections.Generic;
using NuGet;
using Octopus.Client.Model;
using Octopus.Core.Model.Variables;
using Octopus.Core.Packages;
using Octostache;
using Octopus.Variables;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.Deploy.Acquire
{
    public class StagedPackageMap : IContributeVariables
    {
        /// <summary>
        /// Keys come from NormalizeId and compare case-insensitively.
        /// </summary>
        readonly Dictionary<string, StagedPackage> packages = new Dictionary<string, StagedPackage>(StringComparer.OrdinalIgnoreCase);
        readonly ICollection<VariableDeclaration> variables = new List<VariableDeclaration>();
        readonly object sync = new object();

        public StagedPackage Get(string actionId, string machineId)
        {
            lock (sync)
            {
                StagedPackage package;
                if (!packages.TryGetValue(NormalizeId(actionId, machineId), out package))
                    throw new KeyNotFoundException(string.Format("No package for the action '{0}' and machine '{1}' was acquired.", actionId, machineId));

                return package;
            }
        }

        /// <summary>
        /// Adds a package into the map, and also adds a variable
        /// "Tentacle.CurrentDeployment.PackageFilePath" scoped to the action
        /// and machine IDs.
        /// </summary>
        public void Set(string actionId, string machineId, StagedPackage package)
        {
            lock (sync)
            {
                // Setting the same pair again replaces the package but appends a second variable
                // declaration.
                packages[NormalizeId(actionId, machineId)] = package;
                variables.Add(new VariableDeclaration(
                    SpecialVariables.Tentacle.CurrentDeployment.PackageFilePath, package.FullPathOnRemoteMachine,
                    new ScopeSpecification
                    {
                        {ScopeField.Action, new ScopeValue(actionId)},
                        {ScopeField.Machine, new ScopeValue(machineId)}
                    }));
            }
        }

        public HashSet<string> GetUniquePackageIds()
        {
            lock (sync)
            {
                // Ids compare case-insensitively, so MyApp and myapp staged on different machines
                // count once.
                var uniquePackageIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                foreach (var package in packages.Values)
                {
                    uniquePackageIds.Add(package.Package.PackageId);
                }

                return uniquePackageIds;
            }
        }

        public void ContributeVariables(VariableCollection variables)
        {
            // Reads the declarations without taking the lock; Run calls it only after its parallel
            // loop.
            variables.AddRange(this.variables);
        }

        static string NormalizeId(string actionId, string machineId)
        {
            // Action Actions-1 on machine Machines-2 gives the key Actions-1/Machines-2.
            return actionId + "/" + machineId;
        }
    }
}
