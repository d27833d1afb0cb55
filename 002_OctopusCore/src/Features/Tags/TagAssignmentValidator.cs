/*
 * Turns a list of tag references, each a canonical name or id, into canonical id strings and
 * checks they may be assigned to a resource type. Each entry is resolved through the mapper, and
 * the referenced tag sets are then loaded from the store. Every rule is checked before all errors
 * are thrown together in one DomainException.
 */
using System.Linq;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.TagSets;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.TagSets;

namespace Octopus.Core.Features.Tags
{
    public class TagAssignmentValidator : ITagAssignmentValidator
    {
        readonly IReadOnlyDocumentStore<TagSet, string> tagSetStore;
        readonly ICanonicalTagNameMapper canonicalTagNameMapper;

        public TagAssignmentValidator(IReadOnlyDocumentStore<TagSet, string> tagSetStore, ICanonicalTagNameMapper canonicalTagNameMapper)
        {
            this.tagSetStore = tagSetStore;
            this.canonicalTagNameMapper = canonicalTagNameMapper;
        }

        public System.Collections.Generic.List<string> ValidateAndConvertTagAssignments(System.Collections.Generic.List<TagCanonicalIdOrName> canonicalNameOrIds, TagSetScope resourceType)
        {
            // Empty input returns at once, before any mapper or store call.
            if (!canonicalNameOrIds.Any())
            {
                return new System.Collections.Generic.List<string>();
            }

            var tagCanonicalIds = new System.Collections.Generic.List<TagCanonicalId>();
            foreach (var tagCanonicalIdOrName in canonicalNameOrIds)
            {
                try
                {
                    // Names are tried first. A DomainException from the mapper means no name
                    // matched, and the value is retried as an id.
                    var idFromCanonicalName = canonicalTagNameMapper.GetTagIdFromCanonicalTagName(tagCanonicalIdOrName.Value);
                    tagCanonicalIds.Add(idFromCanonicalName.ToTagCanonicalId());
                }
                catch (DomainException)
                {
                    // If no matching canonical name is found, try to find a matching canonical Id
                    var tagExists = canonicalTagNameMapper.TagExists(tagCanonicalIdOrName.Value.ToTagCanonicalId());
                    if (tagExists)
                    {
                        tagCanonicalIds.Add(tagCanonicalIdOrName.Value.ToTagCanonicalId());
                    }
                    else
                    {
                        // An entry that is neither a known name nor an existing id stops the whole
                        // conversion.
                        throw new DomainException($"Unable to find matching tag from canonical tag name or id `{tagCanonicalIdOrName}`");
                    }
                }
            }

            // Group by tagSetType, for validation, i.e. if the TagSet is `singleSelect` they should only assign one Tag for each TagSet
            var tagCanonicalIdsByTagSetId = tagCanonicalIds.GroupBy(canonicalId => canonicalId.TagSetId.Value)
                                                                      .ToDictionary(g => g.Key, g => g.ToList());
            var idsTagSets = tagCanonicalIdsByTagSetId.Keys.ToList();
            // Only tag sets referenced by at least one resolved id are loaded.
            var tagSets = tagSetStore.AsUserWithAllPermissions().Query().Where(ts => idsTagSets.Contains(ts.Id)).ToList();

            var validationErrors = new System.Collections.Generic.List<string>();
            // Errors are collected rather than thrown, so one call reports every offending tag
            // set.
            foreach (var tagSet in tagSets)
            {
                // The scope check applies to every loaded tag set, whatever its type.
                if (!tagSet.Scopes.Contains(resourceType))
                {
                    validationErrors.Add($"TagSet '{tagSet.Name}' cannot be assigned to {resourceType}. It is scoped to {string.Join(", ", tagSet.Scopes.Select(s => s.Value))}.");
                }

                if (tagSet.Type == TagSetTypes.SingleSelect || tagSet.Type == TagSetTypes.FreeText)
                {
                    // For single select and free text TagSets, only one Tag can be assigned for each TagSet
                    var tagCanonicalIdsForTagSet = tagCanonicalIdsByTagSetId[tagSet.Id];
                    if (tagCanonicalIdsForTagSet.Count > 1)
                    {
                        // Tags not defined on the set, such as free text values, are shown by
                        // their raw canonical id instead of a name.
                        var matchingTags = tagCanonicalIdsForTagSet.Select(canonicalId => tagSet.Tags.FirstOrDefault(t => t.CanonicalId == canonicalId)?.Name ?? canonicalId.Value)
                                                                        .Select(name => "'" + name + "'").ToList();
                        validationErrors.Add($"TagSet '{tagSet.Name}' is of type '{tagSet.Type.Value}' and only allows a single tag. Found {tagCanonicalIdsForTagSet.Count}: {string.Join(", ", matchingTags)}.");
                    }
                }
            }

            if (validationErrors.Any())
            {
                throw new DomainException($"Cannot assign tags to {resourceType}. {string.Join(" ", validationErrors)}");
            }

            // Ids keep the input order, and repeats in tag sets of other types are kept.
            return tagCanonicalIds.Select(c => c.Value).ToList();
        }
    }
}
