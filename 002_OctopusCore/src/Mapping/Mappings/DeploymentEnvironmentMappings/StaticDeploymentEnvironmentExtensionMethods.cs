/*
 * Produces the EnvironmentResource for a static environment from either the stored
 * StaticDeploymentEnvironment or an already-built StaticEnvironmentV2Resource. Both overloads fill
 * the same fields and turn empty names and descriptions into empty strings. Both take
 * last-modified details from GetMetadata, copy extension settings and add the same four links from
 * the space's environment routes. They differ in tag handling: the entity overload maps tag ids
 * through an optional mapper, while the V2 overload uses its tag list as it stands.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Tags;
using Octopus.Core.Model.Environments;
using Octopus.Core.Routes;
using Octopus.Core.Util;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.TagSets;
using Octopus.Core.Features.Environments.MessageContracts;

namespace Octopus.Core.Mapping.Mappings.DeploymentEnvironmentMappings
{
    public static class StaticDeploymentEnvironmentExtensionMethods
    {
        /// <summary>
        /// The mapper is optional, and with none supplied the stored tag ids are returned
        /// unchanged.
        /// </summary>
        public static EnvironmentResource ToEnvironmentResource(
            this StaticDeploymentEnvironment source,
            ICanonicalTagNameMapper? canonicalTagNameMapper = null)
        {
            var metadata = source.GetMetadata();

            var environmentRoutes = Route.Api.ForSpace(source.SpaceId).Environments;

            // Each tag falls back to its raw TagId when the mapper is missing or returns null, so
            // no tag is dropped, and a null Tags collection gives an empty list. For example, a
            // tag id for which the mapper returns null appears in the resource as that id. The
            // Machines link is resolved with ResolvePartial, while the other three links use
            // Resolve.
            var resource = new EnvironmentResource
            {
                Id = source.Id,
                AllowDynamicInfrastructure = source.AllowDynamicInfrastructure,
                Description = !string.IsNullOrEmpty(source.Description) ? source.Description : string.Empty,
                LastModifiedBy = metadata.LastModifiedBy,
                LastModifiedOn = metadata.LastModifiedOn,
                Name = !string.IsNullOrEmpty(source.Name) ? source.Name : string.Empty,
                Slug = source.Slug,
                SortOrder = source.SortOrder,
                SpaceId = source.SpaceId,
                UseGuidedFailure = source.UseGuidedFailure,
                EnvironmentTags = source.Tags?.Select(t => canonicalTagNameMapper?.GetCanonicalTagNameFromTagId(t.TagId) ?? t.TagId).ToList() ??
                                  new List<string>(),
                Links = LinkCollection.Self(UrlTemplate.Resolve(environmentRoutes.Get, new { environmentId = source.Id }))
                    .Add("Machines", UrlTemplate.ResolvePartial(environmentRoutes.GetMachines, new { environmentId = source.Id }))
                    .Add("SinglyScopedVariableDetails", UrlTemplate.Resolve(environmentRoutes.GetSinglyScopedVariableDetails, new { environmentId = source.Id }))
                    .Add("Metadata", UrlTemplate.Resolve(environmentRoutes.Metadata, new {environmentId = source.Id}))
            };

            // Extension settings are copied after construction into the collection the resource
            // already holds.
            resource.ExtensionSettings.ReplaceAll(source.ExtensionSettings);

            return resource;
        }

        /// <summary>
        /// Its id is unwrapped with Value for the resource Id, while the links bind the id object
        /// itself as environmentId.
        /// </summary>
        public static EnvironmentResource ToEnvironmentResource(this StaticEnvironmentV2Resource source)
        {
            var metadata = source.GetMetadata();

            var environmentRoutes = Route.Api.ForSpace(source.SpaceId).Environments;

            // EnvironmentTags is taken from the V2 resource as it stands, without passing through
            // any tag mapper.
            var environmentResource = new EnvironmentResource()
            {
                Id = source.Id.Value,
                AllowDynamicInfrastructure = source.AllowDynamicInfrastructure,
                Description = !string.IsNullOrEmpty(source.Description) ? source.Description : string.Empty,
                LastModifiedBy = metadata.LastModifiedBy,
                LastModifiedOn = metadata.LastModifiedOn,
                Name = !string.IsNullOrEmpty(source.Name) ? source.Name : string.Empty,
                Slug = source.Slug,
                SortOrder = source.SortOrder,
                SpaceId = source.SpaceId,
                UseGuidedFailure = source.UseGuidedFailure,
                EnvironmentTags = source.EnvironmentTags,
                Links = LinkCollection.Self(UrlTemplate.Resolve(environmentRoutes.Get, new { environmentId = source.Id }))
                    .Add("Machines", UrlTemplate.ResolvePartial(environmentRoutes.GetMachines, new { environmentId = source.Id }))
                    .Add("SinglyScopedVariableDetails", UrlTemplate.Resolve(environmentRoutes.GetSinglyScopedVariableDetails, new { environmentId = source.Id }))
                    .Add("Metadata", UrlTemplate.Resolve(environmentRoutes.Metadata, new {environmentId = source.Id}))
            };

            environmentResource.ExtensionSettings.ReplaceAll(source.ExtensionSettings);

            return environmentResource;
        }
    }
}
