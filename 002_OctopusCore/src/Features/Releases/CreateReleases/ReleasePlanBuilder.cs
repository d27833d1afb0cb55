/*
 * Assembles a ReleasePlan for one project channel, doing all lookups through the mediator. It
 * first fetches the deployment process and release template: from the project's Git repository at
 * a ref or commit when the project is version controlled, and from the database otherwise. After
 * the plan is built, each package step still lacking a version is filled from its feed, one lookup
 * per step. Then every step that has both a version and a channel rule is tested against that
 * rule. For version-controlled projects it finally asks whether the git reference meets the
 * channel's git reference rules.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Git;
using Octopus.Core.Features.Packages;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Feeds;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.Projects.DeploymentProcesses;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Git;
using Serilog;

namespace Octopus.Core.Features.Releases.CreateReleases;

/// <summary>
/// Builds the release plan for one channel. Steps that already name a package version keep it,
/// and the rest get the first package their feed returns within the channel's version rule.
/// </summary>
public class ReleasePlanBuilder : IReleasePlanBuilder
{
    readonly IPackageVersionResolver versionResolver;
    readonly IGitResourceGitRefResolver gitResourceGitRefResolver;
    readonly IChannelVersionRuleTester channelVersionRuleTester;
    readonly ILogger log;

    public ReleasePlanBuilder(IPackageVersionResolver versionResolver, IGitResourceGitRefResolver gitResourceGitRefResolver, IChannelVersionRuleTester channelVersionRuleTester, ILogger log)
    {
        this.versionResolver = versionResolver;
        this.gitResourceGitRefResolver = gitResourceGitRefResolver;
        this.channelVersionRuleTester = channelVersionRuleTester;
        this.log = log;
    }

    public async Task<ReleasePlan?> Build(SpaceId spaceId,
                                          IMediator mediator,
                                          ProjectResource project,
                                          ChannelResource channel,
                                          string? versionPreReleaseTag,
                                          GitUnknownRef? gitReference,
                                          string? gitCommit,
                                          CancellationToken cancellationToken)
    {
        if (mediator == null)
            throw new ArgumentNullException(nameof(mediator));
        if (project == null)
            throw new ArgumentNullException(nameof(project));
        if (channel == null)
            throw new ArgumentNullException(nameof(channel));

        var projectId = project.Id.ToProjectId();
        var channelId = channel.Id.ToChannelId();

        ReleaseTemplateResource template;
        DeploymentProcessResource deploymentProcess;
        // Version-controlled projects keep their process in Git, so there is nothing to read
        // without a reference. For other projects, gitReference and gitCommit are ignored.
        if (project.IsVersionControlled)
        {
            if (gitReference == null)
                throw new ArgumentException($"Project {project.Name} is version controlled: a git reference is needed to create a release.");

            log.Debug("Finding deployment process and release template at git reference {GitRef:l}...", gitReference.Value);
            // A commit pins the process to exactly what was given; otherwise the reference is read as it is now.
            var gitRef = string.IsNullOrWhiteSpace(gitCommit) ? gitReference : new GitUnknownRef(gitCommit);
            deploymentProcess = (await mediator.Request(new GetDeploymentProcessInGitRequest(spaceId, projectId, gitRef), cancellationToken)).DeploymentProcessResource;
            template = (await mediator.Request(new GetReleaseTemplateInGitRequestV1(spaceId, projectId, gitRef) { Channel = channelId }, cancellationToken)).ReleaseTemplate;
        }
        else
        {
            log.Debug("Finding deployment process and release template...");
            deploymentProcess = (await mediator.Request(new GetDeploymentProcessInDatabaseRequest(spaceId, projectId), cancellationToken)).DeploymentProcessResource;
            template = (await mediator.Request(new GetReleaseTemplateInDatabaseRequestV1(spaceId, projectId) { Channel = channelId }, cancellationToken)).ReleaseTemplate;
        }

        // The plan's constructor runs the resolvers, so steps that were given a version are
        // already set at this point.
        var plan = new ReleasePlan(project, channel, template, deploymentProcess, versionResolver, gitResourceGitRefResolver);

        if (plan.UnresolvedSteps.Any())
        {
            log.Debug("The package version for some steps was not specified. Going to try and resolve those automatically...");

            // Feeds for all unresolved steps are loaded in one request before the loop, including
            // feeds of steps that turn out not to be resolvable.
            var relevantFeeds = await LoadFeedsForSteps(mediator, plan.UnresolvedSteps, cancellationToken);

            foreach (var unresolved in plan.UnresolvedSteps)
            {
                // Dynamic feed or package ids cannot be looked up. The step stays unresolved,
                // which makes the plan non-viable rather than failing the build here.
                if (!unresolved.IsResolvable)
                {
                    log.Error("The version number for step '{Step:l}' cannot be automatically resolved because the feed or package ID is dynamic.", unresolved.ActionName);
                    continue;
                }

                // A feed id that no loaded feed has stops the whole build instead of leaving the
                // step unresolved.
                if (!relevantFeeds.TryGetValue(unresolved.PackageFeedId, out var relevantFeed))
                    throw new KeyNotFoundException($"Could not find a feed with ID {unresolved.PackageFeedId}, which is used by step: {unresolved.ActionName}");

                // The channel's rule narrows the versions the feed may offer; a pre-release tag given
                // by the caller is asked for as well.
                var request = new GetPackagesRequestV1(spaceId, relevantFeed.Id.ToFeedId())
                {
                    PackageId = unresolved.PackageId,
                    VersionRange = unresolved.ChannelVersionRule?.VersionRange,
                    PreReleaseTag = string.IsNullOrWhiteSpace(versionPreReleaseTag) ? unresolved.ChannelVersionRule?.Tag : versionPreReleaseTag,
                    Take = 1
                };

                // Take = 1 asks only for the first match, so the feed's own ordering decides which
                // version is chosen.
                var packages = await mediator.Request(request, cancellationToken);
                var selectedPackage = packages.Packages.FirstOrDefault();

                // When nothing is in range, the step stays unresolved; this is logged at
                // information level and the loop moves on.
                if (selectedPackage == null)
                {
                    log.Information("Could not find any packages with ID '{PackageId:l}' in the feed '{FeedUri:l}'", unresolved.PackageId, relevantFeed.Name);
                    continue;
                }

                log.Debug("Selected '{PackageId:l}' version '{Version:l}' for '{StepName:l}'", selectedPackage.PackageId, selectedPackage.Version, unresolved.ActionName);
                // The loop walks the array that UnresolvedSteps returned when it began, so setting
                // a version here does not disturb the iteration. Later reads of UnresolvedSteps no
                // longer list this step.
                unresolved.SetVersionFromLatest(selectedPackage.Version);
            }
        }

        // Every step with a version and a channel rule is tested, so the plan can say which ones
        // break the rules.
        foreach (var step in plan.PackageSteps.Where(s => s.ChannelVersionRule != null && !string.IsNullOrWhiteSpace(s.Version)))
        {
            // Each test uses the step's own feed. A version supplied up front is tested the same
            // way as one picked from the feed.
            var result = await channelVersionRuleTester.Test(mediator, step.ChannelVersionRule!, spaceId, step.Version!, step.PackageFeedId, cancellationToken);
            step.SetChannelVersionRuleTestResult(result);
        }

        // Only version-controlled projects get a verdict. Otherwise the property stays null, which
        // the plan counts as satisfied.
        if (project.IsVersionControlled && gitReference != null)
        {
            // The named reference is tested, even when a commit was used to read the process and
            // template.
            var response = await mediator.Request(new GitReferenceSatisfiesChannelGitReferenceRulesRequestV1(spaceId, projectId, channelId, gitReference.Value), cancellationToken);
            plan.GitReferenceSatisfiesChannelRules = response.SatisfiesGitReferenceRules;
        }

        return plan;
    }

    static async Task<Dictionary<string, FeedResource>> LoadFeedsForSteps(IMediator mediator, IEnumerable<PackageReleasePlanItem> steps, CancellationToken cancellationToken)
    {
        // Duplicate feed ids across steps are collapsed, so each feed is requested once.
        var feedIds = steps.Select(step => step.PackageFeedId).Distinct().Select(id => id.ToFeedId()).ToArray();
        var getFeedsResponse = await mediator.Request(new GetFeedsByIdsRequestV1(feedIds), cancellationToken);
        // Keyed by the feed Id as returned. The builder looks feeds up by PackageFeedId, so the
        // two must match exactly for TryGetValue to find a feed.
        return getFeedsResponse.Feeds.ToDictionary(feed => feed.Id);
    }
}
