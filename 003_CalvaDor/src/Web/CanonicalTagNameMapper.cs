/*
 * Translates between a tag's stored Id and a name built from its tag set's name and its own name.
 * It searches the tag sets held by the injected document list in both directions.
 */
using System;
using System.Linq;
using Octopus.Core.Model.TagSets;

namespace CalvaDor.Web
{
    public class CanonicalTagNameMapper : ICanonicalTagNameMapper
    {
        private readonly IDocumentList<TagSet> tagSets;

        public CanonicalTagNameMapper(IDocumentList<TagSet> tagSets)
        {
            this.tagSets = tagSets;
        }

        public string GetTagIdFromCanonicalTagName(string canonicalTagName)
        {
            var name = CanonicalTagName.FromFormattedName(canonicalTagName);

            // Tag set and tag names are matched ignoring case. Only the first match in list order
            // is taken, so a later entry with the same name is never reached.
            var matchingTagSet = tagSets.Value.Where(x => x.Name.Equals(name.TagSetName, StringComparison.InvariantCultureIgnoreCase))
                .FirstOrDefault();

            if (matchingTagSet != null)
            {
                var matchingTag = matchingTagSet.Tags.Where(x => x.Name.Equals(name.TagName, StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();
                if (matchingTag != null)
                    return matchingTag.Id;
            }

            throw new Exception($"Unable to find matching tag from canonical tag name `{canonicalTagName}`");
        }

        public string GetCanonicalTagNameFromTagId(string tagId)
        {
            foreach (var set in tagSets.Value)
            {
                foreach (var tag in set.Tags)
                {
                    if (tag.Id.Equals(tagId, StringComparison.InvariantCultureIgnoreCase))
                        return CanonicalTagName.FromParts(set.Name, tag.Name).FormattedName;
                }
            }
            // An unknown Id yields null here, whereas GetTagIdFromCanonicalTagName throws when
            // either the set or the tag is missing. Ids are also compared ignoring case.
            return null;
        }
    }
}
