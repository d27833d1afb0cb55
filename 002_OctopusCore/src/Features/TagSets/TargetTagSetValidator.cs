/*
 * Rejects Target-scoped tag sets whose tag names already appear, ignoring case, in another Target
 * tag set of the same space. Both checks return at once while TargetTagSetsFeatureToggle is off.
 * ValidateForCreate checks all command tags. ValidateForModify checks the current tags only when
 * Target scope is being added, and otherwise checks only command tags not already in the set. Both
 * read existing names through GetExistingTagNamesWithTagSetNames and throw a
 * DomainValidationException on the first kind of clash found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FluentValidation.Results;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.TagSets;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.TagSets;
using TagSet = Octopus.Core.Model.TagSets.TagSet;

namespace Octopus.Core.Features.TagSets;

public class TargetTagSetValidator : ITargetTagSetValidator
{
    /// <summary>
    /// rep is the tag set store that is read for existing Target tag sets, and req is the toggle
    /// that gates both checks.
    /// </summary>
    readonly IReadOnlyDocumentStore<TagSet, string> rep;
    readonly TargetTagSetsFeatureToggle req;

    public TargetTagSetValidator(IReadOnlyDocumentStore<Model.TagSets.TagSet, string> tagSetStore, TargetTagSetsFeatureToggle targetTagSetsFeatureToggle)
    {
        rep = tagSetStore;
        req = targetTagSetsFeatureToggle;
    }

    public async Task ValidateForCreate(SpaceId spaceId, TagSetScope[] scopes, IReadOnlyList<TagResource> tags, CancellationToken cancellationToken)
    {
        if (!req.IsEnabled)
        {
            return;
        }

        if (!scopes.Contains(TagSetScopes.Target))
        {
            return;
        }

        // An empty tag list cannot clash, so the store is not queried.
        if (tags.Count == 0)
        {
            return;
        }

        // No id is excluded, since the new tag set is not stored yet.
        var existingTagsWithTagSets = await GetExistingTagNamesWithTagSetNames(spaceId, null, cancellationToken);
        // Matching is case-insensitive through the dictionary's comparer: a command tag 'web'
        // clashes with 'Web' in tag set 'Regions' and produces the entry 'web' (in TagSet
        // 'Regions').
        var duplicateTagNames = tags
            .Where(t => existingTagsWithTagSets.ContainsKey(t.Name))
            .Select(t => $"'{t.Name}' (in TagSet '{existingTagsWithTagSets[t.Name]}')")
            .ToList();

        if (duplicateTagNames.Count > 0)
        {
            throw new DomainValidationException(new ValidationResult(new List<ValidationFailure>
            {
                new ValidationFailure("Tags",
                    $"The following tag names already exist in other Target tag sets: {string.Join(", ", duplicateTagNames)}")
            }));
        }
    }

    public async Task ValidateForModify(TagSet model, TagSetScope[] originalScopes, TagSetScope[] commandScopes, IReadOnlyList<TagResource> commandTags, CancellationToken cancellationToken)
    {
        if (!req.IsEnabled)
        {
            return;
        }

        var wasTargetScope = originalScopes.Contains(TagSetScopes.Target);
        var isTargetScope = commandScopes.Contains(TagSetScopes.Target);
        // Only a move from non-Target to Target scope sets this flag; it decides whether the tags
        // already in the set are checked.
        var addingTargetScope = isTargetScope && !wasTargetScope;

        // If the new scopes are not Target, skip validation regardless of transition
        if (!isTargetScope)
        {
            return;
        }

        // Skip validation if not changing tags or scopes lead to nothing to validate
        if (!addingTargetScope && commandTags.Count == 0)
        {
            return;
        }

        // The tag set's own id is excluded so that its stored tags never count as clashes with
        // themselves.
        var existingTags = await GetExistingTagNamesWithTagSetNames(model.SpaceId, model.Id, cancellationToken);

        // If we're transitioning from non-Target to Target, validate the existing tags in the tag set
        if (addingTargetScope && model.Tags.Count > 0)
        {
            var existingTagDuplicates = model.Tags
                .Where(t => existingTags.ContainsKey(t.Name))
                .Select(t => $"'{t.Name}' (in TagSet '{existingTags[t.Name]}')")
                .ToList();

            if (existingTagDuplicates.Count > 0)
            {
                throw new DomainValidationException(new ValidationResult(new List<ValidationFailure>
                {
                    new ValidationFailure("Scopes",
                        $"Cannot add Target scope. The following tag names already exist in other Target tag sets: {string.Join(", ", existingTagDuplicates)}")
                }));
            }
        }

        // Validate new tags being added in the command
        if (commandTags.Count > 0)
        {
            // Command tags already present in the set, ignoring case, are skipped. On a Target set
            // holding 'Web', a command with ['Web', 'Db'] checks only 'Db'.
            var currentTagNames = model.Tags.Select(t => t.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var newTagDuplicates = commandTags
                .Where(t => !currentTagNames.Contains(t.Name))
                .Where(t => existingTags.ContainsKey(t.Name))
                .Select(t => $"'{t.Name}' (in TagSet '{existingTags[t.Name]}')")
                .ToList();

            if (newTagDuplicates.Count > 0)
            {
                throw new DomainValidationException(new ValidationResult(new List<ValidationFailure>
                {
                    new ValidationFailure("Tags",
                        $"The following tag names already exist in other Target tag sets: {string.Join(", ", newTagDuplicates)}")
                }));
            }
        }
    }

    async Task<Dictionary<string, string>> GetExistingTagNamesWithTagSetNames(SpaceId spaceId, string? excludeTagSetId, CancellationToken cancellationToken)
    {
        // Loads every Target-scoped tag set in the space, leaving out excludeTagSetId when one is
        // passed, so create (null) and modify (model.Id) share one query.
        var existing = await rep.WithFullTableCache()
                                .Query()
                                .Where(ts => ts.SpaceId == spaceId && ts.Scopes.Contains(TagSetScopes.Target))
                                .If(excludeTagSetId != null, query => query.Where(ts => ts.Id != excludeTagSetId))
                                .ToListAsync(cancellationToken);

        // When several tag sets hold the same name in any casing, the first in the loaded list
        // supplies the tag set name, and the key keeps the casing of the group's first name.
        return existing
               .SelectMany(ts => ts.Tags.Select(tag => new { TagName = tag.Name, TagSetName = ts.Name }))
               .GroupBy(x => x.TagName, StringComparer.OrdinalIgnoreCase)
               .ToDictionary(g => g.Key, g => g.First().TagSetName, StringComparer.OrdinalIgnoreCase);
    }
}
