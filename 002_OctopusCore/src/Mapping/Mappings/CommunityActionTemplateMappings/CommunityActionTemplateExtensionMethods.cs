/*
 * Builds the API resource for a community action template by copying its scalar fields and package
 * references, appending mapped properties and parameters, and attaching links. Step package inputs
 * are wrapped only for templates that come from a step package and also have inputs stored. All
 * links resolve against the system-level community action template routes, keyed by the template
 * id.
 */
using System.Linq;
using Octopus.Core.Extensions;
using Octopus.Core.Features.ActionTemplates.Mappings;
using Octopus.Core.Model.Projects;
using Octopus.Core.Resources;
using Octopus.Core.Routes;
using Octopus.Core.Util;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.Web.Mapping;

namespace Octopus.Core.Mapping.Mappings.CommunityActionTemplateMappings
{
    public static class CommunityActionTemplateExtensionMethods
    {
        public static CommunityActionTemplateResource ToCommunityActionTemplateResource(this CommunityActionTemplate source)
        {
            var resource = new CommunityActionTemplateResource
            {
                Id = source.Id,
                Type = source.ActionType,
                Name = source.Name,
                Author = source.Author,
                Description = source.Description,
                Version = source.Version,
                Website = source.Website,
                HistoryUrl = source.HistoryUrl,
                StepPackageVersion = source.StepPackageVersion,
                Packages = new PackageReferenceCollectionResource(source.Packages.ToPackageReferenceCollectionResource()),
            };
            // AddRange appends to the collections the new resource already holds, keeping the
            // source order of properties and of parameters.
            resource.Properties.AddRange(source.Properties.MapToResources());

            // Each parameter is mapped one by one through ToActionTemplateParameterResource, and
            // the sequence is consumed by the AddRange call that follows.
            var parameters = source.Parameters.Select(p => p.ToActionTemplateParameterResource());
            resource.Parameters.AddRange(parameters);

            // Version29 Action Templates would not have the Inputs property set
            resource.Inputs = source.IsFromStepPackage() && source.Inputs != null
                ? new StepPackageInputsResource(source.Inputs.Value)
                : null;

            var communityTemplateRoutes = Route.Api.ForSystem().CommunityActionTemplates;
            // The Logo link carries a cache-buster key built from the template, so its URL changes
            // whenever that key does. The InstalledTemplate and Installation links bind only the
            // template id and go through ResolvePartial rather than Resolve.
            resource.Links = LinkCollection.Self(UrlTemplate.Resolve(communityTemplateRoutes.Get, new { communityActionTemplateId = source.Id }))
                .Add("Logo", UrlTemplate.Resolve(communityTemplateRoutes.Logo, new
                {
                    communityActionTemplateId = source.Id,
                    logoCacheBuster = CacheBuster.MakeKey(source)
                }))
                .Add("InstalledTemplate", UrlTemplate.ResolvePartial(communityTemplateRoutes.InstalledTemplate, new { communityActionTemplateId = source.Id }))
                .Add("Installation", UrlTemplate.ResolvePartial(communityTemplateRoutes.Installation, new { communityActionTemplateId = source.Id }));

            return resource;
        }
    }
}
