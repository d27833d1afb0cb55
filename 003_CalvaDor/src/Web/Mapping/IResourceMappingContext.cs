/*
 * Bundles three name mappers for resource mapping: canonical tag names, canonical action names and
 * deployment action package names.
 */
using CalvaDor.Extensibility.HostServices.Mapping;
using Octopus.Core.Features.DeploymentProcesses;

namespace CalvaDor.Web.Mapping
{
    public interface IResourceMappingContext
    {
        ICanonicalTagNameMapper CanonicalTagNameMapper { get; }
        ICanonicalActionNameMapper CanonicalActionNameMapper { get; }
        IDeploymentActionPackageNameMapper DeploymentActionPackageNameMapper { get; }
    }
}
