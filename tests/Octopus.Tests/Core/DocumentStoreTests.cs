using Octopus.Core.Persistence.ChangeTracking.Git;
using Octopus.Data.Model;

namespace Octopus.Tests.Core;

public class DocumentStoreTests
{
    public sealed class Doc(string id, string name) : IId<string>
    {
        public string Id { get; } = id;
        public string Name { get; } = name;
    }

    [Fact]
    public void A_projection_over_a_change_tracked_query_returns_the_projected_values()
    {
        IQueryable<Doc> query = new GitChangeTrackingQueryable<Doc, string>(new[] { new Doc("Docs-1", "first") }.AsQueryable(), Substitute.For<IGitChangeTracker>());

        Assert.Equal(new[] { "first" }, query.Select(d => d.Name).ToList());
    }
}
