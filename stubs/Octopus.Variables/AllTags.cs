// Stand-in for the Octopus.Variables library (outside code that no registry here serves): written from this program's calls.
namespace Octopus.Variables
{
    /// <summary>
    /// Every tag there is, so that a tag written by canonical id and the same tag written by
    /// canonical name (compared ignoring case) are recognised as one.
    /// </summary>
    public class AllTags
    {
        readonly Dictionary<string, TenantTag> byIdOrName = new(StringComparer.OrdinalIgnoreCase);

        public AllTags(TenantTag[] tags)
        {
            Tags = tags;
            foreach (var tag in tags)
            {
                byIdOrName.TryAdd(tag.CanonicalId, tag);
                byIdOrName.TryAdd(tag.CanonicalName, tag);
            }
        }

        public IReadOnlyCollection<TenantTag> Tags { get; }

        /// <summary>
        /// The canonical id of a tag given by id or by name; a tag that is not known is kept as
        /// written.
        /// </summary>
        public string ToCanonicalId(string tagIdOrName)
            => byIdOrName.TryGetValue(tagIdOrName, out var tag) ? tag.CanonicalId : tagIdOrName;

        /// <summary>The tag set part ("TagSets-1" of "TagSets-1/Tags-2") of a canonical id.</summary>
        public static string TagSetOf(string canonicalId)
        {
            var slash = canonicalId.IndexOf('/');
            return slash < 0 ? canonicalId : canonicalId.Substring(0, slash);
        }
    }
}
