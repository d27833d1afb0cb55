/*
 * Maps a versioned action handler to the same search-result resource used for deployment action
 * definitions. Unlike that mapping, it sets no space, copies version and prerelease, and takes its
 * links from GetLinksForStepPackages instead of a space-scoped logo route.
 */
using System.Linq;
using Octopus.Core.Model;
using Octopus.Core.Resources;
using Octopus.Core.Routes;
using Octopus.Core.StepPackages;
using Octopus.Core.Util;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ActionTemplates.Mappings
{
    public static class VersionedActionHandlerExtensionMethods
    {
        public static ActionTemplateSearchResource ToActionTemplateSearchResource(this IVersionedActionHandler source)
        {
            return new ActionTemplateSearchResource
            {
                SpaceId = null,
                Type = source.Id,
                Name = source.Name,
                Version = source.Version,
                Description = source.Description,
                Keywords = source.Keywords,
                Categories = source.Categories.Select(x => x.Id).ToList(),
                Features = source.Features?.ToList(),
                IsInstalled = true,
                IsBuiltIn = true,
                Prerelease = source.Prerelease,
                Links = source.GetLinksForStepPackages()
            };
        }
    }
}
