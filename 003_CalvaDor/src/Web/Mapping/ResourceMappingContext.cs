/*
 * Carries the tag-name, action-name and package-name mappers that enrichers need while mapping. It
 * takes all three through its constructor from the container and exposes them read-only.
 */
using CalvaDor.Extensibility.HostServices.Mapping;
using Octopus.Core.Features.DeploymentProcesses;

namespace CalvaDor.Web.Mapping
{
    public class ResourceMappingContext : IResourceMappingContext
    {
        /// <summary>
        /// The module registers this type with no lifetime setting, so under Autofac's default each
        /// resolution builds a new context.
        /// </summary>
        public ResourceMappingContext(ICanonicalTagNameMapper canonicalTagNameMapper, ICanonicalActionNameMapper canonicalActionNameMapper, IDeploymentActionPackageNameMapper deploymentActionPackageNameMapper)
        {
            CanonicalTagNameMapper = canonicalTagNameMapper;
            CanonicalActionNameMapper = canonicalActionNameMapper;
            DeploymentActionPackageNameMapper = deploymentActionPackageNameMapper;
        }
        public ICanonicalActionNameMapper CanonicalActionNameMapper { get; }
        public IDeploymentActionPackageNameMapper DeploymentActionPackageNameMapper { get; }
        public ICanonicalTagNameMapper CanonicalTagNameMapper { get; }
    }
}
