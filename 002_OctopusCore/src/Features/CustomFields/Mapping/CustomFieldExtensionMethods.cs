/*
 * Extension methods that map custom field models to API resources and custom field resources to
 * tag set and tag resources. A custom field becomes a tag set and each of its values becomes a
 * tag, field by field. The tag set mapping also copies last-modified metadata and builds a self
 * link from the space's tag set route. A Tag can also be turned into a custom field value
 * resource.
 */
using System.Linq;
using Octopus.Core.Extensions;
using Octopus.Core.Model.CustomFields;
using Octopus.Core.Model.TagSets;
using Octopus.Core.Resources;
using Octopus.Core.Routes;
using Octopus.Core.Util;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features;
using CalvaDor.MessageContracts.Features.CustomFields;

namespace Octopus.Core.Features.CustomFields.Mapping
{
    public static class CustomFieldExtensionMethods
    {
        public static TagResource ToTagResource(this CustomFieldValueResource source)
        {
            return new TagResource
            {
                Id = source.Id.Value,
                CanonicalTagName = source.CanonicalCustomFieldValueName,
                Color = source.Color,
                Description = source.Description,
                Name = source.Name,
                SortOrder = source.SortOrder
            };
        }

        public static TagSetResource ToTagSetResource(this CustomFieldResource source)
        {
            var metadata = source.GetMetadata();
            return new TagSetResource(source.Name)
            {
                Id = source.Id.Value,
                Description = !string.IsNullOrEmpty(source.Description) ? source.Description : string.Empty,
                SortOrder = source.SortOrder,
                SpaceId = source.SpaceId,
                LastModifiedBy = metadata.LastModifiedBy,
                LastModifiedOn = metadata.LastModifiedOn,
                Tags = source.Values.Select(p => p.ToTagResource()).ToArray(),
                Links = LinkCollection.Self(Core.Routes.Route.Api.ForSpace(source.SpaceId).TagSets.Template.Resolve(new { id = source.Id }))
            };
        }

        public static CustomFieldResource ToCustomFieldResource(this CustomField source)
        {
            var resource = new CustomFieldResource(source.Id, source.Name, source.SpaceId)
            {
                Description = source.Description ?? string.Empty,
                Scopes = source.Scopes?.ToArray(),
                SortOrder = source.SortOrder,
                Type = source.Type,
                Values = source.Values.Select(t => t.ToCustomFieldValueResource()).ToArray()
            };
            return resource;
        }
        
        /// <summary>
        /// Copies a model value field by field, with its canonical name carried over as
        /// CanonicalCustomFieldValueName.
        /// </summary>
        public static CustomFieldValueResource ToCustomFieldValueResource(this CustomFieldValue source)
        {
            return new CustomFieldValueResource(source.Name, source.Color)
            {
                Id = source.Id,
                Description = source.Description,
                SortOrder = source.SortOrder,
                CanonicalCustomFieldValueName = source.CanonicalName
            };
        }
        
        public static CustomFieldValueResource ToCustomFieldValueResource(this Tag source)
        {
            return new CustomFieldValueResource(source.Name, source.Color)
            {
                Id = source.Id.ToCustomFieldValueId(),
                Description = source.Description,
                SortOrder = source.SortOrder,
                CanonicalCustomFieldValueName = source.CanonicalName.Value
            };
        }
    }
}
