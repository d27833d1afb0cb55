/*
 * Registry of deployment target type providers. A provider is found by id, either the latest
 * version or a given version, and either lookup may return null. Resolve turns an id and an
 * optional version into a target type.
 */
using System.Collections.Generic;
using JetBrains.Annotations;
using CalvaDor.Extensibility.Sashimi.Server.Contracts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;

namespace Octopus.Core.Features.Machines.Endpoints
{
    public interface IDeploymentTargetTypeRegistry
    {
        IEnumerable<IDeploymentTargetTypeProvider> GetAllTypeProviders();
        IDeploymentTargetTypeProvider? GetLatestTypeProviderById(string id);
        IDeploymentTargetTypeProvider? GetTypeProviderById(string id, string version);
        DeploymentTargetType Resolve(string id, string? version = null);
    }
}
