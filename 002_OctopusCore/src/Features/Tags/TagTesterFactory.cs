/*
 * Supplies a tag tester factory whose complete list of tags is read from the store and kept in an
 * AsyncLazy field built in the constructor. The synchronous and asynchronous accessors both read
 * that same cached value, and PreLoadTagsHack only triggers the load ahead of first use.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.TagSets;
using Octopus.Core.Persistence;
using Octopus.Core.Tasks;
using Octopus.Variables;

namespace Octopus.Core.Features.Tags;

public class TagTesterFactory : BaseTagTesterFactory
{
    AsyncLazy<AllTags> allTagsCache;

    public TagTesterFactory(IUnitOfWorkExecutor unitOfWorkExecutor)
    {
        allTagsCache = new AsyncLazy<AllTags>(async ct => await LoadAllTags(unitOfWorkExecutor, ct));
    }

    public async Task PreLoadTagsHack(CancellationToken cancellationToken)
    {
        await AllTagsAsync(cancellationToken);
    }

    static async Task<AllTags> LoadAllTags(IUnitOfWorkExecutor unitOfWorkExecutor, CancellationToken cancellationToken)
    {
        // Reads every tag set with full permissions through the full-table cache, flattens all
        // their tags and maps each one.
        var tags = await unitOfWorkExecutor.Execute(async (IReadOnlyDocumentStore<TagSet, string> tagSetDocumentStore, CancellationToken ct) => (await tagSetDocumentStore.AsUserWithAllPermissions().WithFullTableCache().Query().ToListAsync(ct)).SelectMany(tagSet => tagSet.Tags).Select(TagMapper.Map).ToArray(), cancellationToken, nameof(LoadAllTags));

        return new AllTags(tags);
    }

    /// <summary>
    /// Blocks on the async accessor without a cancellation token.
    /// </summary>
    protected override AllTags AllTags() => AllTagsAsync(CancellationToken.None).AsSync();

    protected override async Task<AllTags> AllTagsAsync(CancellationToken cancellationToken) => await allTagsCache.Value(cancellationToken);
}
