/*
 * Resolves the tag ids on a batch of tenants into tag and tag-set pairs keyed by tag id. The set
 * id is the text before the first '/'. One pass matches ids against the tags each set defines. A
 * second pass turns every id under a free-text set into a synthetic Tag, and it overwrites the
 * first pass for the same id.
 */
using Octopus.Core.Model.TagSets;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.TagSets;

namespace Octopus.Core.Features.Tenants.Bff;

public class TenantTagsLoader
{
    readonly IReadOnlyDocumentStore<TagSet, string> tagSetDocumentStore;

    public TenantTagsLoader(IReadOnlyDocumentStore<TagSet, string> tagSetDocumentStore)
    {
        this.tagSetDocumentStore = tagSetDocumentStore;
    }

    public IReadOnlyDictionary<string, TagWithSet> GetForTenants(IEnumerable<Tenant> tenants)
    {
        // A tag shared by several tenants appears more than once here. The list is only used for
        // Contains and prefix checks.
        var tagIds = tenants.SelectMany(t => t.GetTenantTags()).ToList();
        // For example, "TagSets-1/Red" gives "TagSets-1". An id with no '/' is used whole as a set
        // id.
        var tagSetIds = tagIds.Select(id => id.Split('/')[0]).Distinct().ToList();
        var tagSets = tagSetDocumentStore.WithFullTableCache("Our custom JSON converter prevents Entity Framework from querying the JSON column (https://docs.example/docs/domain-model/persistence/EntityFramework#we-use-a-custom-converter-and-comparer-for-json-columns)").Query().Where(ts => tagSetIds.Contains(ts.Id)).ToList();

        var result = new Dictionary<string, TagWithSet>();
            
        foreach (var tagSet in tagSets.Where(ts => ts.Tags.Any()))
        {
            foreach (var tag in tagSet.Tags.Where(t => tagIds.Contains(t.Id)))
            {
                result[tag.Id] = new TagWithSet(tag, tagSet);
            }
        }

        foreach (var tagSet in tagSets.Where(ts => ts.Type == TagSetTypes.FreeText))
        {
            // The trailing '/' stops set "TagSets-1" from claiming "TagSets-10/x".
            var applicableTags = tagIds.Where(id => id.StartsWith(tagSet.Id + "/"));
            foreach (var applicableTagId in applicableTags)
            {
                // Convert to a Tag
                var name = applicableTagId[(tagSet.Id.Length+1)..];
                // With set id "TagSets-2" and tag id "TagSets-2/alpha", the slice gives "alpha",
                // which is passed as both string arguments.
                var tag = new Tag(tagSet, name, name);
                result[applicableTagId] = new TagWithSet(tag, tagSet);
            }
        }

        return result;
    }
}

/// <summary>
/// Pairs a tag with its owning set so callers can order by the set's and the tag's sort orders.
/// </summary>
public class TagWithSet
{
    public Tag Tag { get; }

    public TagSet Set { get; }

    public TagWithSet(Tag tag, TagSet set)
    {
        Tag = tag;
        Set = set;
    }
}
