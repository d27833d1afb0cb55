/*
 * Decides whether a set of available tags satisfies a list of tag rules. Rules in the same tag set
 * are alternatives, but every tag set named by the rules must be matched. The constructor groups
 * the available tag names by tag set once, so AreRulesSatisfied can be called many times against
 * the same index.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Resources;

namespace Octopus.Core.Model.TagSets
{
    public class TagTester
    {
        readonly Dictionary<string, CalvaDor.MessageContracts.ReferenceCollection> availableComponents;
        private readonly CalvaDor.MessageContracts.ReferenceCollection tagsAvailable;

        public TagTester(IReadOnlyCollection<string> tagsAvailable)
        {
            this.tagsAvailable = new CalvaDor.MessageContracts.ReferenceCollection(tagsAvailable);
            availableComponents = tagsAvailable.Select(CanonicalTagName.FromFormattedName)
                .GroupBy(r => r.TagSetName)
                .ToDictionary(r => r.Key, r => new CalvaDor.MessageContracts.ReferenceCollection(r.Select(t => t.TagName)));
        }

        public bool AreRulesSatisfied(IReadOnlyCollection<string> tagRules)
        {
            // With no rules at all, any set of available tags passes.
            if (tagRules.Count == 0)
                return true;

            // This rejects early when no rule names an available tag at all.
            if (!this.tagsAvailable.Overlaps(tagRules))
                return false;

            var rules = tagRules.Select(CanonicalTagName.FromFormattedName)
                .GroupBy(r => r.TagSetName);
            // Example: the available tags are x in set A and y in set B, and the rules are x and z
            // in A plus w in B. Set A passes on x, but set B has no overlap, so the result is
            // false.
            foreach (var tagRule in rules)
            {
                // A rule naming a tag set with no available tags fails outright.
                if (!availableComponents.TryGetValue(tagRule.Key, out var value))
                    return false;
                if (!value.Overlaps(tagRule.Select(tag => tag.TagName)))
                    return false;
            }

            return true;
        }
    }
}
