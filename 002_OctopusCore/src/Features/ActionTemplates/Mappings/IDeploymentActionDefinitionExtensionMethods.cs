/*
 * Builds the search-result resource for a deployment action definition within a given space.
 * ToActionTemplateSearchResource copies the descriptive fields and reduces categories to their
 * ids. It then attaches the logo link that LogoLinkForActionType resolves from the space-mixed
 * logo route. No version or prerelease value is set, unlike the versioned handler mapping.
 */
using System.Linq;
using Octopus.Core.Model;
using Octopus.Core.Orchestration;
using Octopus.Core.Resources;
using Octopus.Core.Routes;
using Octopus.Core.Util;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.ActionTemplates.Mappings
{
    public static class IDeploymentActionDefinitionExtensionMethods
    {
        public static ActionTemplateSearchResource ToActionTemplateSearchResource(this IDeploymentActionDefinition source, SpaceId spaceId)
        {
            return new ActionTemplateSearchResource
            {
                SpaceId = spaceId,
                Type = source.ActionType,
                Name = source.Name,
                Description = source.Description,
                Keywords = source.Keywords,
                Categories = source.Categories.Select(x => x.Id).ToList(),
                Features = source.Features?.ToList(),
                IsInstalled = true,
                IsBuiltIn = true,
                Links = LogoLinkForActionType(source, spaceId)
            };
        }

        /// <summary>
        /// Returns a collection with a single link keyed "Logo". The link is resolved from the
        /// ActionTemplatesV2 logo route for the given space, with the definition's ActionType
        /// filling the actionTypeOrId placeholder.
        /// </summary>
        static LinkCollection LogoLinkForActionType(IDeploymentActionDefinition deploymentActionDefinition, SpaceId spaceId)
        {
            return new LinkCollection()
                .Add(
                    "Logo",
                    UrlTemplate.Resolve(
                        Route.Api.ForMixed(spaceId).ActionTemplatesV2.Logo,
                        new { actionTypeOrId = deploymentActionDefinition.ActionType }));
        }
    }
}
