/*
 * Wraps a space's list of package notes in a list resource.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Resources;
using Octopus.Core.Routes;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Mapping.Mappings.PackageMappings
{
    public static class PackageNoteListExtensionMethods
    {
        public static PackageNoteListResource ToPackageNoteListResource(
            this IList<PackageNote> source,
            SpaceId spaceId)
        {
            
            // The notes are copied into a new array, so adding or removing items in the source
            // list later does not change Packages. The self link uses the space's notes-list route
            // as it is, with no template resolution.
            return new PackageNoteListResource 
            {
                Packages = source.ToArray(),
                Links = LinkCollection.Self(Route.Api.ForSpace(spaceId).Packages.NotesList)
            };
        }
    }
}
