/*
 * Turns a stored TagSet into the TagSetResource the API returns. It copies the scalar fields,
 * rebuilds each tag as a TagResource, takes the last-modified user and time from the document
 * metadata, and adds a self link.
 */
using System.Linq;
using Octopus.Core.Extensions;
using Octopus.Core.Model;
using Octopus.Core.Model.TagSets;
using Octopus.Core.Resources;
using Octopus.Core.Routes;
using Octopus.Core.Util;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.TagSets;

namespace Octopus.Core.Features.TagSets.Mapping;

public static class TagSetExtensionMethods
{
    /// <summary>
    /// An extension block, so ToTagSetResource is called as if it were an instance method of any
    /// TagSet.
    /// </summary>
    extension(TagSet source)
    {
        public TagSetResource ToTagSetResource()
        {
            OctopusDocumentMetadata metadata = source.GetMetadata();

            return new TagSetResource(source.Name)
            {
                Id = source.Id,
                Description = !string.IsNullOrEmpty(source.Description) ? source.Description : string.Empty,
                SortOrder = source.SortOrder,
                SpaceId = source.SpaceId,
                Type = source.Type,
                IsSystem = source.IsSystem,
                Scopes = source.Scopes.ToList(),
                LastModifiedBy = metadata.LastModifiedBy,
                LastModifiedOn = metadata.LastModifiedOn,
                Tags = source.Tags
                    .Select(t => new TagResource
                    {
                        Id = t.Id,
                        CanonicalTagName = t.CanonicalName.Value,
                        Color = t.Color,
                        Description = t.Description,
                        Name = t.Name,
                        SortOrder = t.SortOrder
                    })
                    .ToArray(),
                Links = LinkCollection.Self(Route.Api.ForSpace(source.SpaceId).TagSets.Template.Resolve(new { source.Id }))
            };
        }
    }
}
