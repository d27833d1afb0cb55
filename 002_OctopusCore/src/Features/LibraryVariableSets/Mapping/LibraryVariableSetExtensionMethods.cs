/*
 * Maps a stored LibraryVariableSet to its API resource. It copies the scalar fields, converts each
 * template to an action template parameter resource, and adds hypermedia links resolved under the
 * set's space route.
 */
using System.Linq;
using Octopus.Core.Features.ActionTemplates.Mappings;
using Octopus.Core.Model.Variables;
using Octopus.Core.Routes;
using Octopus.Core.Util;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.LibraryVariableSets;

namespace Octopus.Core.Features.LibraryVariableSets.Mapping
{
    public static class LibraryVariableSetExtensionMethods
    {
        public static LibraryVariableSetResource ToLibraryVariableSetResource(this LibraryVariableSet source)
        {
            // All three links are resolved from this space-scoped route, so they point inside the
            // set's own space.
            var mainRoute = Route.Api.ForSpace(source.SpaceId);

            // Self and Usages use the set's Id, while the Variables link uses VariableSetId.
            // Templates must not be null, since Select throws on a null source.
            var response = new LibraryVariableSetResource
            {
                Id = source.Id,
                SpaceId = source.SpaceId,
                Name = source.Name,
                Description = source.Description,
                VariableSetId = source.VariableSetId,
                ContentType = source.ContentType,
                Templates = source.Templates.Select(t => t.ToActionTemplateParameterResource()).ToList(),
                Version = source.Version,
                Links = LinkCollection.Self(UrlTemplate.Resolve(mainRoute.LibraryVariableSets.Get, new { id = source.Id }))
                                      .Add("Variables", UrlTemplate.Resolve(mainRoute.Variables.Get, new { id = source.VariableSetId }))
                                      .Add("Usages", UrlTemplate.Resolve(mainRoute.LibraryVariableSets.Usages, new { id = source.Id }))
            };
            return response;
        }
    }
}
