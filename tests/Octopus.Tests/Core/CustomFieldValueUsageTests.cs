/*
 * Checks that custom field value usages are gathered per project, from related document links and
 * from channel tenant tags. The usages are merged into one entry per project, and project details
 * are loaded in a single batch. Every read-only document store is an NSubstitute substitute: Store
 * backs one with a fixed list, and Empty backs one with none. The service under test is wired to
 * all of them, so the sources left empty contribute nothing.
 */
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.TagSets;
using Octopus.Core.Features.CustomFields;
using Octopus.Core.Features.RelatedDocuments;
using Octopus.Core.Model;
using Octopus.Core.Model.Accounts.Spaces;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Insights;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.RelatedDocuments;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Data.Model;

namespace Octopus.Tests.Core;

public class CustomFieldValueUsageTests
{
    const string ValueA = "CustomFields-1/CustomFieldValues-A";
    const string ValueB = "CustomFields-1/CustomFieldValues-B";
    static readonly SpaceId Space = new("Spaces-1");

    /// <summary>
    /// Stubs Query to give the documents afresh on each call, and WithQueryContext to return the
    /// same store so chained calls reach these stubs. TryGetMany is stubbed to return only the
    /// documents whose ids were asked for.
    /// </summary>
    static TStore Store<TStore, T>(TStore store, params T[] documents) where TStore : IReadOnlyDocumentStore<T, string> where T : class, IId<string>
    {
        store.Query().Returns(_ => documents.AsQueryable());
        store.WithQueryContext(Arg.Any<IOctopusQueryContext>(), Arg.Any<string?>()).Returns(store);
        store.TryGetMany(Arg.Any<IReadOnlyCollection<string>>()).Returns(call => documents.Where(d => call.Arg<IReadOnlyCollection<string>>().Contains(d.Id)).ToList());
        return store;
    }

    /// <summary>
    /// A store with no documents, for sources that must add no usages.
    /// </summary>
    static IReadOnlyDocumentStore<T, K> Empty<T, K>() where T : class, IId<K>
    {
        var store = Substitute.For<IReadOnlyDocumentStore<T, K>>();
        store.Query().Returns(_ => Array.Empty<T>().AsQueryable());
        store.TryGetMany(Arg.Any<IReadOnlyCollection<K>>()).Returns(new List<T>());
        return store;
    }

    /// <summary>
    /// A deployment process owned by a project, with a flag marking it frozen.
    /// </summary>
    static DeploymentProcess Process(string id, string projectId, bool frozen) =>
        new(new DeploymentProcessDatabaseId(id), Space) { OwnerId = projectId, IsFrozen = frozen };

    [Fact]
    public async Task Usages_of_several_values_merge_into_one_entry_a_project_and_frozen_processes_do_not_count()
    {
        var table = TableName.For(typeof(DeploymentProcess));
        // Both deployment processes link to ValueA through related documents recorded against the
        // DeploymentProcess table.
        var related = Store(Substitute.For<IReadOnlyDocumentStore<RelatedDocument, string>>(),
            new RelatedDocument("DeploymentProcesses-1", table, ValueA, "CustomField"),
            new RelatedDocument("DeploymentProcesses-2", table, ValueA, "CustomField"));
        var processes = Substitute.For<IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier>>();
        // Process 1 belongs to Projects-1 and is not frozen. Process 2 belongs to Projects-2 and
        // is frozen, so Projects-2 has no counting usage.
        processes.Query().Returns(_ => new[] { Process("DeploymentProcesses-1", "Projects-1", false), Process("DeploymentProcesses-2", "Projects-2", true) }.AsQueryable());
        var hotfix = new Channel(Space, new ChannelId("Channels-1"), "hotfix", "Hotfix") { ProjectId = new ProjectId("Projects-1") };
        // The channel reaches Projects-1 through ValueB as a tenant tag, giving a second usage of
        // the same project.
        hotfix.TenantTags.Add(new TagCanonicalIdOrName(ValueB));
        var projects = Store(Substitute.For<IReadOnlyDocumentStore<Project, string>>(),
            new Project(Space, new ProjectId("Projects-1"), "Web", "ProjectGroups-1", "Lifecycles-1"),
            new Project(Space, new ProjectId("Projects-2"), "Old", "ProjectGroups-1", "Lifecycles-1"));
        var environments = Substitute.For<IDocumentStore<StaticDeploymentEnvironment, string>>();
        environments.Query().Returns(_ => Array.Empty<StaticDeploymentEnvironment>().AsQueryable());

        var service = new CustomFieldValueUsageService(projects, Empty<Runbook, RunbookIdentifier>(), Empty<LibraryVariableSet, string>(), processes,
            Empty<LibraryVariables, VariableSetIdentifier>(), Empty<ProjectVariables, VariableSetIdentifier>(),
            Store(Substitute.For<IReadOnlyDocumentStore<Channel, string>>(), hotfix), Empty<Octopus.Core.Model.Tenants.Tenant, string>(),
            Empty<DeploymentTarget, string>(), Empty<SpaceAccount, string>(), Empty<Certificate, string>(),
            Empty<InsightsReport, Octopus.Core.Features.Insights.Reports.MessageContracts.InsightsReportId>(), new RelatedDocumentLoader(related),
            Empty<RunbookProcess, RunbookProcessIdentifier>(), environments);

        var usages = await service.FindUsagesForCustomFieldValues([ValueA, ValueB], CancellationToken.None);

        // Both values lead to Projects-1, and they come back as one entry carrying both the
        // process flag and the channel name. Projects-2 is absent because its only link is the
        // frozen process.
        var (projectId, web) = Assert.Single(usages.ProjectUsages);
        Assert.Equal("Projects-1", projectId.Value);
        Assert.Equal("Web", web.ProjectName);
        Assert.True(web.IsUsedInDeploymentProcess);
        // No variable set store holds anything, so this flag stays false.
        Assert.False(web.IsUsedInVariableSet);
        Assert.Equal(["Hotfix"], web.ChannelNames);
        // Projects are fetched with a single TryGetMany call rather than one call per usage.
        projects.Received(1).TryGetMany(Arg.Is<IReadOnlyCollection<string>>(ids => ids.Contains("Projects-1")));
    }
}
