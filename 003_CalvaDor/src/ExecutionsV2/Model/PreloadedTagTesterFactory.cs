/*
 * Gives the tag tester base a fixed tag set held in memory, so the synchronous and asynchronous
 * lookups both return the same AllTags instance without fetching anything.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.TinyTypes;
using Octopus.Variables;

namespace CalvaDor.ExecutionsV2.Model;

public class PreloadedTagTesterFactory : BaseTagTesterFactory
{
    readonly AllTags allTags;

    public PreloadedTagTesterFactory(AllTags allTags)
    {
        this.allTags = allTags;
    }

    public static PreloadedTagTesterFactory CreateFromTags(IEnumerable<TenantTag> tags)
    {
        // ToArray reads the sequence once here, so a lazy or single-pass enumerable is never
        // re-enumerated on later lookups.
        return new(new(tags.ToArray()));
    }

    protected override AllTags AllTags()
    {
        return allTags;
    }

    protected override async Task<AllTags> AllTagsAsync(CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
        return allTags;
    }
}
