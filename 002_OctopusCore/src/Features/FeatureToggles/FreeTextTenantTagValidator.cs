/*
 * Rejects tenant tags whose tag set is of free-text type. It collects the referenced tag set
 * names, asks the tag set store which of them are free-text sets, and throws a DomainException
 * naming the affected tag values. An empty tag array returns before any query runs.
 */
using System.Diagnostics;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.TagSets;
using Octopus.Core.Persistence;
using Octopus.Diagnostics.OpenTelemetry;
using CalvaDor.MessageContracts.Features.TagSets;

namespace Octopus.Core.Features.FeatureToggles;

public class FreeTextTenantTagValidator : IFreeTextTenantTagValidator
{
    private readonly IReadOnlyDocumentStore<TagSet, string> tagSetStore;

    public FreeTextTenantTagValidator(IReadOnlyDocumentStore<TagSet, string> tagSetStore)
    {
        this.tagSetStore = tagSetStore;
    }

    public async Task EnsureNoFreeTextTenantTags(TagCanonicalName[] tenantTags, CancellationToken cancellationToken)
    {
        using Activity? activity = ActivitySources.Default.StartActivity("EnsureNoFreeTextTenantTags");

        if (tenantTags.Length == 0)
        {
            return;
        }

        // Names are compared ignoring case, so tags naming "Region" and "region" add only one
        // name.
        HashSet<string> usedTagSetNames = tenantTags
            .Select(t => t.TagSetName.Value)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        List<TagSet> usedTagSets = await tagSetStore.Query()
            .Where(ts => ts.Type == TagSetTypes.FreeText && usedTagSetNames
                .Contains(ts.Name))
            .ToListAsync(cancellationToken);

        var usedFreeTextTagSetNames = usedTagSets
            .Select(ts => ts.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Matching uses the ignore-case set, so a tag still matches when its set name's casing
        // differs from the stored name; values are deduplicated with the default, case-sensitive
        // comparison.
        List<string> freeTextTagLabels = tenantTags
            .Where(t => usedFreeTextTagSetNames.Contains(t.TagSetName.Value))
            .Select(t => t.Value)
            .Distinct()
            .ToList();

        if (freeTextTagLabels.Any())
        {
            var tags = string.Join(", ", freeTextTagLabels.Take(5));
            // With seven labels, the first five are listed followed by ", ..."; with exactly five,
            // all are listed and nothing is appended.
            var endOfMessage = freeTextTagLabels.Count > 5
                                   ? ", ..."
                                   : "";

            throw new DomainException($"Free text tenant tags cannot be used in feature toggles: {tags}{endOfMessage}");
        }
    }
}
