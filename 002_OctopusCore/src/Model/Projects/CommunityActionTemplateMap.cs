/*
 * Maps CommunityActionTemplate documents with Name and ExternalId columns.
 */
using Nevermore.Mapping;

namespace Octopus.Core.Model.Projects
{
    public class CommunityActionTemplateMap : DocumentMap<CommunityActionTemplate>
    {
        public CommunityActionTemplateMap()
        {
            Column(m => m.Name);
            Column(m => m.ExternalId);

            // Both rules cover a single column and leave out SpaceId. Each name and each external
            // id must therefore be unique across the whole store, and each rule reports its own
            // message.
            Unique("CommunityActionTemplateUniqueName", "Name", "A community action template with this name already exists. Please choose a different name.");
            Unique("CommunityActionTemplateExternalId", "ExternalId", "A community action template with this external id already exists. Please choose a different external id.");
        }
    }
}
