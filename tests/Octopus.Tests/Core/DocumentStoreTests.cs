using Octopus.Core.Persistence;
using Octopus.Core.Persistence.ChangeTracking.Git;
using Octopus.Core.Persistence.Database;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security.Permissions;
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

    [Fact]
    public void The_read_only_view_of_an_access_checked_store_refuses_a_document_the_user_may_not_view()
    {
        var document = new Doc("Docs-1", "first");
        var checker = Substitute.For<IAccessChecker<Doc>>();
        checker.CanView(document).Returns(RestrictionResult.Veto("Missing permission: view"));
        var queryExecutor = Substitute.For<IOctopusQueryExecutor>();
        queryExecutor.GetAccessChecker<Doc>().Returns(checker);
        var readOnly = Substitute.For<IDocumentStore<Doc, string>>();
        readOnly.Get("Docs-1").Returns(document);
        readOnly.GetQueryExecutor().Returns(queryExecutor);
        var inner = Substitute.For<IDocumentStore<Doc, string>>();
        inner.AsReadOnly().Returns(readOnly);

        var store = new AccessCheckingDocumentStoreDecorator<Doc, string>(inner).AsReadOnly();

        Assert.Throws<UserDoesNotHaveAccessException>(() => store.Get("Docs-1"));
    }
}
