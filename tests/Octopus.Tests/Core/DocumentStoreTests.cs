/*
 * Checks document store wrappers: projections through the Git change tracking query, and view
 * checks in the access checking decorator's read-only view. It also checks that deletion vetoes
 * are applied ahead of attachment removal, and that projects register a relationship to
 * dashboards. Doc is a minimal document type. The collaborators are NSubstitute substitutes,
 * linked so that the code under test reaches each one through the one before.
 */
using Autofac;
using NSubstitute.Extensions;
using Octopus.Core.Model;
using Octopus.Core.Model.Artifacts;
using Octopus.Core.Model.Attachments;
using Octopus.Core.Model.Dashboards;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Logging;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.ChangeTracking;
using Octopus.Core.Persistence.ChangeTracking.Git;
using Octopus.Core.Persistence.Database;
using Octopus.Core.Persistence.Database.Deletion;
using Octopus.Core.Persistence.Database.Indexes;
using Octopus.Core.Persistence.Database.Indexes.Relationships;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security.Permissions;
using Octopus.Data.Model;

namespace Octopus.Tests.Core;

public class DocumentStoreTests
{
    /// <summary>
    /// A document with an id, a name and optional attachment references, which is enough for the
    /// stores and the deletion command.
    /// </summary>
    public sealed class Doc(string id, string name) : IId<string>, IHaveAttachments
    {
        public string Id { get; } = id;
        public string Name { get; } = name;
        public IEnumerable<AttachmentReference> AttachmentReferences { get; init; } = [];
    }

    [Fact]
    public void A_projection_over_a_change_tracked_query_returns_the_projected_values()
    {
        // The wrapper must let a Select to a non-document type through, yielding names rather than
        // documents.
        IQueryable<Doc> query = new GitChangeTrackingQueryable<Doc, string>(new[] { new Doc("Docs-1", "first") }.AsQueryable(), Substitute.For<IGitChangeTracker>());

        Assert.Equal(new[] { "first" }, query.Select(d => d.Name).ToList());
    }

    [Fact]
    public void The_read_only_view_of_an_access_checked_store_refuses_a_document_the_user_may_not_view()
    {
        var document = new Doc("Docs-1", "first");
        var checker = Substitute.For<IAccessChecker<Doc>>();
        // The checker vetoes viewing. The decorator reaches it through inner.AsReadOnly() and then
        // that store's query executor, so each link in the chain is stubbed.
        checker.CanView(document).Returns(RestrictionResult.Veto("Missing permission: view"));
        var queryExecutor = Substitute.For<IOctopusQueryExecutor>();
        queryExecutor.GetAccessChecker<Doc>().Returns(checker);
        var readOnly = Substitute.For<IDocumentStore<Doc, string>>();
        readOnly.Get("Docs-1").Returns(document);
        readOnly.GetQueryExecutor().Returns(queryExecutor);
        var inner = Substitute.For<IDocumentStore<Doc, string>>();
        inner.AsReadOnly().Returns(readOnly);

        var store = new AccessCheckingDocumentStoreDecorator<Doc, string>(inner).AsReadOnly();

        // The inner read-only store returns the document, but the veto turns the read into
        // UserDoesNotHaveAccessException.
        Assert.Throws<UserDoesNotHaveAccessException>(() => store.Get("Docs-1"));
    }

    [Fact]
    public async Task A_vetoed_delete_keeps_the_document_attachments()
    {
        var document = new Doc("Docs-1", "first") { AttachmentReferences = [new AttachmentReference { Key = "attachments/1" }] };
        var checker = Substitute.For<IAccessChecker<Doc>>();
        // Access checks allow the delete, so any refusal must come from the deletion rules.
        checker.CanDelete(document).Returns(RestrictionResult.Allow());
        var queryExecutor = Substitute.For<IOctopusQueryExecutor>();
        queryExecutor.GetAccessChecker<Doc>().Returns(checker);
        var reference = Substitute.For<IReferencingDocument>();
        // The reference gives its relationship as the identifier's name. The stubbed rules then
        // supply, for any relationship, a veto rule whose condition holds for any input.
        reference.Relationship.Returns(nameof(RelationshipIdentifier.DashboardConfigurationToProject));
        reference.Document.Returns(new object());
        var usageFinder = Substitute.For<IDocumentUsageFinder>();
        usageFinder.FindReferences<Doc, string>(Arg.Any<IOctopusQueryExecutor>(), document).Returns([reference]);
        var veto = Substitute.For<IDeletionRule>();
        veto.CheckVetoCondition(Arg.Any<object>(), Arg.Any<IReferencingDocument>()).Returns(true);
        veto.Formatter.Returns(_ => "in use");
        var rules = Substitute.For<IDeletionRules>();
        rules.TryGetVetoRule(Arg.Any<RelationshipIdentifier>(), out Arg.Any<IDeletionRule?>()).Returns(x =>
        {
            x[1] = veto;
            return true;
        });
        var attachments = Substitute.For<IAttachmentStore>();
        var command = new DeleteRelatedDocumentsCommand(usageFinder, new Lazy<IAttachmentStore>(() => attachments), new Lazy<IServerLogDeleter>(Substitute.For<IServerLogDeleter>()),
            rules, Substitute.For<IEventStore>(), Substitute.For<Serilog.ILogger>(), Substitute.For<ILifetimeScope>(), Substitute.For<IChangesProvider>());

        // The veto stops the delete with a DomainException even though access was allowed.
        await Assert.ThrowsAsync<DomainException>(() => command.Delete<Doc, string>(document, queryExecutor, CancellationToken.None));

        // No attachment is removed once a veto is found.
        await attachments.DidNotReceiveWithAnyArgs().DeleteAsync(default!, default);
    }

    [Fact]
    public void Dashboards_that_include_a_project_are_found_from_the_project()
    {
        var relationships = Substitute.For<IHaveRelationships>();
        // Every call on the substitute returns the substitute itself, so chained registration
        // calls keep working.
        relationships.ReturnsForAll(relationships);

        new ProjectRelationships().ContributeRelationships(relationships);

        // Of all recorded calls, exactly one takes DashboardConfigurationToProject. Its first two
        // generic arguments show that it links Project to DashboardConfiguration.
        var call = Assert.Single(relationships.ReceivedCalls(), c => c.GetArguments().FirstOrDefault() is RelationshipIdentifier.DashboardConfigurationToProject);
        Assert.Equal(new[] { typeof(Project), typeof(DashboardConfiguration) }, call.GetMethodInfo().GetGenericArguments().Take(2));
    }
}
