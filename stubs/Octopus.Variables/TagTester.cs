// Stand-in for the Octopus.Variables library (outside code that no registry here serves): written from this program's calls.
using Octopus.TinyTypes;

namespace Octopus.Variables
{
    /// <summary>
    /// Tests tag rules against the tags one tenant (or one scenario) carries. Rules are ORed within
    /// a tag set and ANDed across tag sets: for every tag set the rules name, one of the rule's tags
    /// from that set must be carried. Tags and rules may be written by canonical id or name.
    /// </summary>
    public class TagTester
    {
        readonly AllTags allTags;
        readonly HashSet<string> tagsCarried;

        public TagTester(AllTags allTags, IEnumerable<string> tagsCarried)
        {
            this.allTags = allTags;
            this.tagsCarried = new HashSet<string>(tagsCarried.Select(allTags.ToCanonicalId), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>True when the tester carries no tag at all.</summary>
        public bool IsEmpty => tagsCarried.Count == 0;

        /// <summary>An empty rule list is satisfied.</summary>
        public bool AreRulesSatisfied(IEnumerable<string> tagRules)
            => tagRules
                .Select(allTags.ToCanonicalId)
                .GroupBy(AllTags.TagSetOf, StringComparer.OrdinalIgnoreCase)
                .All(tagSet => tagSet.Any(tagsCarried.Contains));

        public bool AreRulesSatisfied(IEnumerable<TinyType<string>> tagRules)
            => AreRulesSatisfied(tagRules.Select(r => r.Value));
    }
}
