/*
 * Translates between tag canonical names and canonical ids using lookups built from every tag set
 * in the store. One shared lazy query feeds three case-insensitive dictionaries. It runs with all
 * permissions through the full table cache. Nothing is loaded until the first call, and the data
 * then stays fixed for this instance's lifetime. Name-to-id resolution tries free text tag sets
 * first and then defined tags, and id-to-name resolution reverses that order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FluentValidation.Results;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.TagSets;
using Octopus.Core.Persistence;
using Octopus.Core.ShouldNeverHappen;
using CalvaDor.MessageContracts.Features.TagSets;

namespace Octopus.Core.Features.Tags
{
    public class CanonicalTagNameMapper : ICanonicalTagNameMapper
    {
        /// <summary>
        /// Keyed by canonical id; when ids collide ignoring case, the first tag wins.
        /// </summary>
        readonly Lazy<Dictionary<string, Tag>> tagsById;
        readonly Lazy<Dictionary<string, Tag>> tagsByName;
        readonly Lazy<Dictionary<string, TagSet>> tagSetsByName;

        public CanonicalTagNameMapper(IReadOnlyDocumentStore<TagSet, string> tagSets)
        {
            // The tag set and tag lookups all reuse this one list, so the store is queried at most
            // once per instance.
            var lazyTagSets = new Lazy<IReadOnlyList<TagSet>>(() => tagSets.AsUserWithAllPermissions().WithFullTableCache().Query().ToList());
            tagSetsByName = new Lazy<Dictionary<string, TagSet>>(() => lazyTagSets.Value
                .GroupBy(ts => ts.Name, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(k => k.Key, g => g.First(), StringComparer.OrdinalIgnoreCase));
            var lazyTags = new Lazy<IReadOnlyList<Tag>>(() => lazyTagSets.Value.SelectMany(tagSet => tagSet.Tags).ToList());
            tagsById = new Lazy<Dictionary<string, Tag>>(() => lazyTags.Value
                .GroupBy(t => t.Id, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(k => k.Key, g => g.First(), StringComparer.OrdinalIgnoreCase));
            tagsByName = new Lazy<Dictionary<string, Tag>>(() => lazyTags.Value
                .GroupBy(t => t.CanonicalName.Value, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(k => k.Key, g => g.First(), StringComparer.OrdinalIgnoreCase));
        }

        public string GetTagIdFromCanonicalTagName(string canonicalTagName)
        {
            try
            {
                var parts = canonicalTagName.ToTagCanonicalName();
                // A free text set accepts any tag name without checking that a tag exists. For a
                // set named Region with id TagSets-1, "Region/North" gives "TagSets-1/North".
                if (tagSetsByName.Value.TryGetValue(parts.TagSetName.Value, out var tagSet) && tagSet.Type == TagSetTypes.FreeText)
                {
                    return $"{tagSet.Id}/{parts.TagName}";
                }

                // Otherwise the whole canonical name must match a defined tag.
                if (tagsByName.Value.TryGetValue(parts.Value, out var tag))
                {
                    return tag.CanonicalId.Value;
                }
            }
            catch (ArgumentException ex)
            {
                // Any ArgumentException from the block, including parse failures, becomes a
                // validation failure on canonicalTagName.
                throw new DomainValidationException(new ValidationResult(new[] { new ValidationFailure("canonicalTagName", ex.Message) }));
            }
            
            throw new DomainException($"Unable to find matching tag from canonical tag name `{canonicalTagName}`");
        }

        public string? GetCanonicalTagNameFromTagId(string canonicalTagId)
        {
            // Defined tags are tried first; free text ids fall through to the tag set search
            // below.
            var parts = canonicalTagId.ToTagCanonicalId();
            if (tagsById.Value.TryGetValue(parts.Value, out var tag))
            {
                return tag.CanonicalName.Value;
            }

            var tagSetId = parts.TagSetId.Value;
            // Linear scan by id over the name lookup, so only tag sets kept there after name
            // de-duplication are candidates.
            var tagSet = tagSetsByName.Value.Values.FirstOrDefault(t => t.Id == tagSetId);
            if (tagSet != null && tagSet.Type == TagSetTypes.FreeText)
            {
                return $"{tagSet.Name}/{parts.TagId}";
            }
            
            ThisShouldNeverHappen.Since("2020-06-16").But("GetCanonicalTagNameFromTagId failed to find a match and returned null.");
            return null;
        }

        public bool TagExists(TagCanonicalId canonicalIdOrName)
        {
            // Checks the id lookup only, ignoring case, so a name or a free text value not stored
            // as a tag returns false.
            return tagsById.Value.TryGetValue(canonicalIdOrName.Value, out _);
        }
    }
}
