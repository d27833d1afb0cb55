/*
 * Turns the tag ids referenced by a group of providers into Tag objects keyed by canonical id. It
 * gathers the distinct requested ids, loads only the tag sets those ids name, and takes stored
 * tags from ordinary sets. For free-text sets it builds each tag from the id's own text.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model.TagSets;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.TagSets;

namespace Octopus.Core.Features.Tags;

public class TagsLoader(IReadOnlyDocumentStore<TagSet, string> tagSetDocumentStore)
{
    public IReadOnlyDictionary<TagCanonicalId, Tag> Load(params ITagSetProvider[] providers)
    {
        var requestedTags = providers.SelectMany(entity => entity.GetTagIds().Select(id => id.ToTagCanonicalId()))
            .ToHashSet();
        // Grouping by tag set id serves two purposes: it filters the set query below, and it lists
        // the requested ids of each free-text set.
        var requestedSets = requestedTags.ToLookup(id => id.TagSetId.Value);

        var tagSets = tagSetDocumentStore
            .WithFullTableCache("Our custom JSON converter prevents Entity Framework from querying the JSON column (https://docs.example/docs/domain-model/persistence/EntityFramework#we-use-a-custom-converter-and-comparer-for-json-columns)")
            .Query()
            .Where(set => requestedSets.Contains(set.Id)).ToArray();

        var tags = new Dictionary<TagCanonicalId, Tag>();

        // A requested id that a non-free-text set does not hold is left out of the result.
        foreach (var set in tagSets.Where(set => set.Type != TagSetTypes.FreeText))
        {
            foreach (var tag in set.Tags.Where(t => requestedTags.Contains(t.CanonicalId)))
            {
                tags[tag.CanonicalId] = tag;
            }
        }

        foreach (var set in tagSets.Where(set => set.Type == TagSetTypes.FreeText))
        {
            foreach (var id in requestedSets[set.Id])
            {
                // For example, an id whose TagId is "blue" in a free-text set yields a Tag that
                // gets "blue" for both of its text arguments.
                var text = id.TagId.Value;
                var tag = new Tag(set, text, text);
                tags[id] = tag;
            }
        }
        return tags;
    }
}
