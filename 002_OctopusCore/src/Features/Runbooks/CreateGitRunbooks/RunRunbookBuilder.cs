/*
 * Builds the plan for running a runbook stored in Git and fills in the package versions the
 * runbook left unset. The public Build checks that the project keeps runbooks in Git and asks the
 * mediator for the runbook's snapshot template at the given reference. The private Build wraps
 * that template in a GitRunbookRunPlan and loads, in one request, every feed its unresolved steps
 * use. It then queries each step's feed for the package and records the first version returned.
 * RunRunbookServerTask pairs a runbook run id with a server task id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Git;
using Octopus.Core.Features.Packages;
using Octopus.Core.Features.Projects;
using Octopus.Core.Features.Runbooks;
using Octopus.Core.Features.Runbooks.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Feeds;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookSnapshots;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Git;
using Serilog;

namespace Octopus.Core.Features.Runbooks.CreateGitRunbooks
{
    public class GitRunbookRunPlanBuilder : IGitRunbookRunPlanBuilder
    {
        private readonly IPackageVersionResolver versionResolver;
        private readonly IGitResourceGitRefResolver gitResourceGitRefResolver;
        private readonly ILogger log;

        public GitRunbookRunPlanBuilder(IPackageVersionResolver versionResolver, IGitResourceGitRefResolver gitResourceGitRefResolver, ILogger log)
        {
            this.versionResolver = versionResolver;
            this.gitResourceGitRefResolver = gitResourceGitRefResolver;
            this.log = log;
        }

        /// <summary>
        /// Message for a Git reference supplied for a project whose runbooks are not in Git.
        /// gitObjectName is inserted as given, and Build passes the reference's Value.
        /// </summary>
        public static string GitReferenceSuppliedForDatabaseProjectErrorMessage(string gitObjectName) => $"Attempting to run a runbook from version control because the git {gitObjectName} was provided. The selected project is not a version controlled project or does not store runbooks in Git.";

        public async Task<GitRunbookRunPlan> Build(SpaceId spaceId, IMediator mediator, ProjectResource project, RunbookResource runbook, GitUnknownRef gitReference, CancellationToken cancellationToken)
        {
            if (mediator == null)
                throw new ArgumentNullException(nameof(mediator));
            if (project == null)
                throw new ArgumentNullException(nameof(project));
            // This check comes before any request is made, so a project that fails it gets an
            // ArgumentException and nothing is loaded.
            if (!project.AreRunbooksStoredInGit())
                throw new ArgumentException(GitReferenceSuppliedForDatabaseProjectErrorMessage(gitReference.Value));

            // Load templates
            log.Debug("Finding runbook template at git {GitObjectName}...", gitReference.Value);
            // The template is generated from the runbook at gitReference, so the plan works on the
            // steps as they exist at that reference.
            var generateTemplateResponse = await mediator.Request(
                new GenerateRunbookSnapshotTemplateInGitRequest(
                    spaceId,
                    project.Id.ToProjectId(),
                    gitReference,
                    runbook.Id.ToRunbookId()),
                cancellationToken);
            var template = generateTemplateResponse.SnapshotTemplate;
            
            return await Build(spaceId, mediator, project, template, cancellationToken);
        }

        private async Task<GitRunbookRunPlan> Build(
            SpaceId spaceId,
            IMediator mediator,
            ProjectResource project,
            RunbookSnapshotTemplateResource runbookSnapshotTemplate,
            CancellationToken cancellationToken)
        {
            // The plan is created before any version lookup and is returned even when some steps
            // stay unresolved.
            var plan = new GitRunbookRunPlan(project, runbookSnapshotTemplate, versionResolver, gitResourceGitRefResolver);

            // Do we have any runbooks that need their latest version resolved? Some may have specified a version,
            // which we will leave alone, as that is kind of thing the user may want to control
            if (plan.UnresolvedSteps.Any())
            {
                log.Debug("The package version for some steps was not specified. Going to try and resolve those automatically...");

                // Make sure we have all the feeds we need upfront, and indexed by ID, to make sure we only need to
                // make one query to the feed repository
                var relevantFeeds = await LoadFeedsForSteps(mediator, project, plan.UnresolvedSteps, cancellationToken);

                // Apply the latest version from the feed if no version was selected for the step
                foreach (var unresolved in plan.UnresolvedSteps)
                {
                    // Steps whose feed or package id is dynamic are logged and skipped, so they
                    // stay unresolved in the returned plan.
                    if (!unresolved.IsResolvable)
                    {
                        log.Error("The version number for step '{Step:l}' cannot be automatically resolved because the feed or package ID is dynamic.", unresolved.ActionName);
                        continue;
                    }

                    log.Debug("Finding latest package for step: {StepName:l}", unresolved.ActionName);
                    // A feed id missing from the loaded feeds aborts the whole build with
                    // KeyNotFoundException, unlike the skipped cases around it.
                    if (!relevantFeeds.TryGetValue(unresolved.PackageFeedId, out var relevantFeed))
                        throw new KeyNotFoundException($"Could not find a feed with ID {unresolved.PackageFeedId}, which is used by step: {unresolved.ActionName}");

                    // Packages are queried per step, by the step's package id within that step's
                    // single feed.
                    var request = new GetPackagesRequestV1(spaceId, relevantFeed.Id.ToFeedId())
                    {
                        PackageId = unresolved.PackageId
                    };

                    var packages = await mediator.Request(request, cancellationToken);
                    // The first package the request returns is taken as the latest version. An
                    // empty result is logged and the step is left unresolved.
                    var selectedPackage = packages.Packages.FirstOrDefault();

                    if (selectedPackage == null)
                    {
                        log.Information("Could not find any packages with ID '{PackageId:l}' in the feed '{FeedUri:l}'", unresolved.PackageId, relevantFeed.Name);
                        continue;
                    }

                    log.Debug("Selected '{PackageId:l}' version '{Version:l}' for '{StepName:l}'", selectedPackage.PackageId, selectedPackage.Version, unresolved.ActionName);
                    unresolved.SetVersionFromLatest(selectedPackage.Version);
                }
            }

            return plan;
        }

        private static async Task<Dictionary<string, FeedResource>> LoadFeedsForSteps(IMediator mediator, ProjectResource project, IEnumerable<PackageGitRunbookRunPlanItem> steps, CancellationToken cancellationToken)
        {
            // Feed ids are de-duplicated before the request, so steps on feeds A, A and B ask for
            // just A and B.
            var feedIds = steps.Select(step => step.PackageFeedId).Distinct().Select(id => id.ToFeedId()).ToArray();
            var getFeedsRequest = new GetFeedsByIdsRequestV1(feedIds);
            var getFeedsResponse = await mediator.Request(getFeedsRequest, cancellationToken);
            // The dictionary is keyed by feed Id, which the loop matches against each step's
            // PackageFeedId. Feeds the response lacks are simply absent, and a duplicate Id in the
            // response would make ToDictionary throw ArgumentException.
            return getFeedsResponse.Feeds.ToDictionary(feed => feed.Id);
        }
    }

    /// <summary>
    /// Pairs a runbook run id with a server task id; both are get-only and set through the primary
    /// constructor.
    /// </summary>
    public class RunRunbookServerTask(RunbookRunId runbookRunId, ServerTaskId serverTaskId)
    {
        /// <summary>
        /// This protected parameterless form gives derived types a constructor that sets both ids
        /// to null. DataAnnotations validation of the Required attributes would reject those nulls.
        /// </summary>
        protected RunRunbookServerTask()
            : this(null!, null!) { }
        
        [System.ComponentModel.DataAnnotations.Required]
        public RunbookRunId RunbookRunId { get; } = runbookRunId;
        
        [System.ComponentModel.DataAnnotations.Required]
        public ServerTaskId ServerTaskId { get; } = serverTaskId;
    }
}
