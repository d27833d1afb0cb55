/*
 * Tests the rule that reports a V2 pipeline incompatibility when a task's process uses packages
 * from unsupported feed types. Detect wires the shared data and feed substitutes to a process with
 * the given resolved actions and to one built-in feed and one project feed. It then runs the rule
 * against a new deploy task.
 */
using CalvaDor.Extensibility.HostServices.Model;
using CalvaDor.MessageContracts.Features.Feeds;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Feature;
using CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Helpers;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Packages;
using Octopus.Core.Persistence;

namespace Octopus.Tests.Server;

public class V2FeedTypesRuleTests
{
    static readonly SpaceId Space = new("Spaces-1");
    readonly ICompatibilityDetectorServerTaskDataProvider data = Substitute.For<ICompatibilityDetectorServerTaskDataProvider>();
    readonly IReadOnlyDocumentStore<Feed, string> feeds = Substitute.For<IReadOnlyDocumentStore<Feed, string>>();

    /// <summary>
    /// Builds an action with one package for each feed reference; each reference is either a feed
    /// id or a feed name.
    /// </summary>
    static DeploymentAction Action(params string[] feedIdsOrNames)
    {
        var action = new DeploymentAction();
        foreach (var feed in feedIdsOrNames)
            action.Packages.Add(new PackageReference("Acme.Web", new FeedIdOrName(feed), "ExecutionTarget"));
        return action;
    }

    Task<CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.V2PipelineCompatibilityRuleResult> Detect(params DeploymentAction[] actions)
    {
        var process = Substitute.For<IProcess>();
        process.GetAllResolvedActions().Returns(actions);
        data.GetProcess(Arg.Any<ServerTask>(), Arg.Any<CancellationToken>()).Returns(process);
        // The feed list is built again on every Query call, so each call gets its own queryable.
        feeds.Query().Returns(_ => new Feed[]
        {
            new BuiltInFeed(Space, new FeedId("feeds-builtin"), "Octopus Server (built-in)", "builtin"),
            new OctopusProjectFeed(Space, new FeedId("feeds-projects"), "Projects", "projects"),
        }.AsQueryable());
        var task = new ServerTask(Space, new ServerTaskId("ServerTasks-1"), "Deploy", "", DateTimeOffset.UtcNow, new ServerTaskWeight(1));
        return new UnsupportedFeedTypesUsedV2CompatibilityRule(data, feeds).DetectIncompatibilitiesWithV2Pipeline(task, CancellationToken.None);
    }

    [Fact]
    public async Task A_task_without_a_process_is_compatible_and_the_feeds_are_not_read()
    {
        // A null process is the early exit: the rule must report compatibility without querying
        // the feeds.
        data.GetProcess(Arg.Any<ServerTask>(), Arg.Any<CancellationToken>()).Returns((IProcess?)null);
        var task = new ServerTask(Space, new ServerTaskId("ServerTasks-1"), "Deploy", "", DateTimeOffset.UtcNow, new ServerTaskWeight(1));

        var result = await new UnsupportedFeedTypesUsedV2CompatibilityRule(data, feeds).DetectIncompatibilitiesWithV2Pipeline(task, CancellationToken.None);

        Assert.False(result.IncompatibilityWithV2PipelineFound);
        feeds.DidNotReceive().Query();
    }

    [Fact]
    public async Task An_unsupported_feed_type_is_reported_once_however_many_packages_use_it_by_id_or_by_name()
    {
        // The project feed is referenced once by its id and once by its name in a different case,
        // and the built-in feed is supported, so exactly one reason naming FeedType.OctopusProject
        // is expected.
        var result = await Detect(Action("feeds-builtin", "feeds-projects"), Action("PROJECTS"));

        var reason = Assert.Single(result.ReasonsForIncompatibility);
        Assert.Equal(FeedType.OctopusProject, Assert.Single(reason.Arguments));
        Assert.Equal("feed.type.OctopusProject", Assert.Single(reason.Features).Value);
    }

    [Fact]
    public async Task Supported_feeds_and_references_that_match_no_feed_such_as_variable_expressions_are_compatible()
    {
        // A variable expression and a blank reference match neither feed, and they are treated as
        // compatible rather than reported.
        var result = await Detect(Action("feeds-builtin", "#{FeedVariable}", " "));

        Assert.False(result.IncompatibilityWithV2PipelineFound);
    }
}
