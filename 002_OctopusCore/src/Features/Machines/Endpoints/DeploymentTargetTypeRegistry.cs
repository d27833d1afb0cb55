/*
 * Looks up deployment target type providers by id. Providers injected from the container come
 * first, then providers from the step package registry. Ids are compared ignoring case in both
 * sources. The built-in providers are indexed once at construction. The step package list is
 * queried again on every lookup, so step package targets are matched by version as well as id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Sashimi.Server.Contracts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;

namespace Octopus.Core.Features.Machines.Endpoints
{
    public class DeploymentTargetTypeRegistry : IDeploymentTargetTypeRegistry
    {
        readonly IStepPackageDeploymentTargetRegistry stepPackageDeploymentTargetRegistry;

        readonly Dictionary<string, IDeploymentTargetTypeProvider> providers;

        public DeploymentTargetTypeRegistry(IEnumerable<IDeploymentTargetTypeProvider> deploymentTargetTypeProviders, IStepPackageDeploymentTargetRegistry stepPackageDeploymentTargetRegistry)
        {
            this.stepPackageDeploymentTargetRegistry = stepPackageDeploymentTargetRegistry;

            // ToDictionary throws if two injected providers share an id, even if the ids differ
            // only in case, so construction fails on such duplicates.
            providers = deploymentTargetTypeProviders.ToDictionary(
                p => p.DeploymentTargetType.Id,
                StringComparer.OrdinalIgnoreCase
            );
        }

        public DeploymentTargetType? Resolve(string id, string? version = null)
        {
            // Only this method rejects blank ids. The other lookups pass the id straight to the
            // dictionary, and a null id there throws, and that error is wrapped.
            if (string.IsNullOrWhiteSpace(id))
            {
                throw new ArgumentException($"'{id}' cannot be null or white space.", nameof(id));
            }

            return GetTypeProviderById(id, version)?.DeploymentTargetType;
        }

        public IDeploymentTargetTypeProvider GetTypeProviderById(string id, string? version)
        {
            try
            {
                // A built-in provider wins whatever version is asked for. A step package needs an
                // exact version match, so a null version only matches providers whose Version is
                // null. SingleOrDefault gives null when nothing matches and throws when two match,
                // and that error is wrapped below.
                return providers.ContainsKey(id) ? providers[id] :
                    stepPackageDeploymentTargetRegistry.DeploymentTargets.SingleOrDefault(provider => provider.DeploymentTargetType.Id.Equals(id, StringComparison.OrdinalIgnoreCase) && provider.Version == version);
            }
            catch (Exception ex)
            {
                throw new Exception($"Couldn't resolve {nameof(DeploymentTargetType)}: '{id}'. Please make sure there is an {nameof(IDeploymentTargetTypeProvider)} for '{id}' and is registered in the container.", ex);
            }
        }

        public IDeploymentTargetTypeProvider GetLatestTypeProviderById(string id)
        {
            try
            {
                // Among step packages with this id, the highest version by SemanticVersionComparer
                // is taken. Null comes back when none exist, and callers such as
                // MapperForTypeProviderId handle that case.
                return providers.ContainsKey(id) ? providers[id] :
                    stepPackageDeploymentTargetRegistry.DeploymentTargets.Where(t => t.DeploymentTargetType.Id.Equals(id, StringComparison.OrdinalIgnoreCase))
                        .OrderByDescending(t => t.Version, new SemanticVersionComparer()).FirstOrDefault();
            }
            catch (Exception ex)
            {
                throw new Exception($"Couldn't resolve {nameof(DeploymentTargetType)}: '{id}'. Please make sure there is an {nameof(IDeploymentTargetTypeProvider)} for '{id}' and is registered in the container.", ex);
            }
        }

        /// <summary>
        /// Union removes duplicates using the default equality comparer. Every version of a step
        /// package target is still listed.
        /// </summary>
        public IEnumerable<IDeploymentTargetTypeProvider> GetAllTypeProviders() => providers.Values.Union(stepPackageDeploymentTargetRegistry.DeploymentTargets);
    }
}
