/*
 * Tests CacheKeyRetriever when two callers ask for the same key. The first starts creating it and
 * blocks on an id allocation that is held open. The second arrives with a cancelled token and
 * fails. Once the allocation completes, the first caller must still get its key.
 */
using Octopus.Core.Infrastructure.Caching;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Time;

namespace Octopus.Tests.Core.Infrastructure;

public class CacheKeyRetrieverTests
{
    [Fact]
    public async Task A_caller_cancelled_while_another_creates_the_key_leaves_that_caller_holding_the_lock()
    {
        var transaction = Substitute.For<IRawRelationalTransaction>();
        // An empty table means no stored key is found, so the first call takes the creation path.
        transaction.Query<CacheKey>().Returns(_ => new List<CacheKey>().AsQueryable());
        var store = Substitute.For<IRawRelationalStore>();
        store.BeginTransactionAsync(default!, default, default).ReturnsForAnyArgs(transaction);
        var allocated = new TaskCompletionSource<string>();
        var idAllocator = Substitute.For<IIdAllocator>();
        idAllocator.AllocateIdAsync<CacheKey, string>(default).ReturnsForAnyArgs(new ValueTask<string>(allocated.Task));
        var retriever = new CacheKeyRetriever(store, idAllocator, Substitute.For<IClock>());
        var key = new CacheKeyId("CacheKeys-1");

        var creating = retriever.GetAsync(key, CancellationToken.None);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => retriever.GetAsync(key, new CancellationToken(true)));
        allocated.SetResult("CacheKeys-1");

        Assert.NotNull(await creating);
    }
}
