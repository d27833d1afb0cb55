/*
 * Creates releases automatically when a package is pushed, for each project flagged for automatic
 * release creation whose configured step and package reference resolve to the pushed package id.
 * One read transaction loads three things up front: the flagged projects, the latest release per
 * project and channel for those projects, and the built-in feed. Each project is then checked in
 * turn against its step, its channel, the channel's version rules and its latest release. Projects
 * that pass get a release from CreateRelease, which saves it and an event in a second transaction
 * and then notifies the lifecycle evaluator. A failure for one project is logged and does not stop
 * the others.
 */
using System;
using System.Linq;
using Nevermore;
using Nevermore.AST;
using Octopus.Core.BuiltInFeed;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Feed;
using Octopus.Core.Model.Projects;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Spaces;
using CalvaDor.Communications.Lifecycles;
using CalvaDor.Communications.Packages.ReleaseCreation;
using CalvaDor.Web.Infrastructure.Security;
using Octopus.Shared.Diagnostics;
using Octopus.Versioning;

namespace CalvaDor.Communications.Packages
{
    public class PackageEvaluator : IPackageEvaluator
    {
        private readonly IOctopusRelationalStore store;
        private readonly IEventStore eventStore;
        private readonly ILifecycleEvaluator lifecycleEvaluator;
        private readonly IReleaseCreationFactory releaseCreationFactory;
        private readonly ISpecificSpacePartition spacePartition;
        private readonly IBuiltInPackageRepository builtInPackageRepository;
        private readonly ILogWithContext log = Log.Octopus();
        
        public PackageEvaluator(IOctopusRelationalStore store, IEventStore eventStore, ILifecycleEvaluator lifecycleEvaluator, IReleaseCreationFactory releaseCreationFactory, ISpecificSpacePartition spacePartition, IBuiltInPackageRepository builtInPackageRepository)
        {
            this.store = store;
            this.eventStore = eventStore;
            this.lifecycleEvaluator = lifecycleEvaluator;
            this.releaseCreationFactory = releaseCreationFactory;
            this.spacePartition = spacePartition;
            this.builtInPackageRepository = builtInPackageRepository;
        }

        public void NotifyPackagePushed(PackagePushedEvent message)
        {
            // The pushed id and version go straight to Evaluate; nothing is returned, so outcomes
            // show up only as log entries and created releases.
            Evaluate(message.PackageId, message.Version);
        }

        void Evaluate(string packageId, string packageVersion)
        {
            // Parsed once so that every project's channel rules and every comparison with a latest
            // release use the same semantic version value.
            var semanticPackageVersion = VersionFactory.CreateSemanticVersion(packageVersion);

            using (var transaction = store.BeginTransaction(RetriableOperation.Delete | RetriableOperation.Update, "PackageEvaluator.Evaluate"))
            {
                var executor = transaction.AsSystemRunner();

                // Kept as a query as well as a list, so it can be reused below as a subquery in
                // the join.
                var autoCreateReleaseProjectsQuery = executor.Query<Project>().Where("[AutoCreateRelease] = 1");

                var autoCreateReleaseProjects = autoCreateReleaseProjectsQuery.ToList();

                var latestReleases = executor.TableQuery<LatestProjectChannelRelease>().View(Release.LatestByProjectChannelView);

                // Joining the latest-release view to the flagged-projects subquery on ProjectId =
                // Id keeps only rows for projects that can auto-create. It loads them in one round
                // trip instead of one lookup per project.
                var latestProjectChannelRelease = latestReleases
                    .InnerJoin(autoCreateReleaseProjectsQuery.Subquery())
                    .On("ProjectId", JoinOperand.Equal, "Id")
                    .ToList();

                // Loaded once before the loop; it is used only for the text of the created event.
                var builtInFeed = builtInPackageRepository.GetFeed(executor);

                foreach (var project in autoCreateReleaseProjects)
                {
                    // Each project is isolated: an exception not handled inside CreateRelease
                    // lands in the catch below, and the loop moves on to the next project.
                    try
                    {
                        var releaseCreationPackageReference = project.ReleaseCreationStrategy.ReleaseCreationPackage;

                        var hasMatchingStep = false;
                        var hasAMatchLackingPackageDetails = false;
                        var hasAMatchWithPackageDetails = false;

                        var deploymentProcess = executor.Load<DeploymentProcess>(project.DeploymentProcessId);
                        // The strategy names a step by action id, and only actions returned by
                        // GetPackageActions are searched, so a step outside that set is treated as
                        // missing.
                        var action = deploymentProcess.GetPackageActions().FirstOrDefault(a => a.Id == releaseCreationPackageReference.DeploymentActionId);

                        if (action == null)
                        {
                            log.Warn($"Auto-release-creation strategy for project '{project.Name}' specifies to use step with id '{releaseCreationPackageReference.DeploymentActionId}' but this step is disabled or absent");
                            continue;
                        }

                        var packageReference = action.Packages.FirstOrDefault(pkgRef => pkgRef.Id == releaseCreationPackageReference.PackageReferenceId);

                        if (packageReference == null)
                        {
                            log.Warn($"Auto-release-creation strategy for project '{project.Name}' specifies to use package-reference with id '{releaseCreationPackageReference.PackageReferenceId}' from step '{action.Name}' but this package reference could not be found");
                            continue;
                        }


                        // The reference's package id is evaluated through the action's properties
                        // before comparing, and the comparison ignores case, so a pushed 'MyApp'
                        // matches a reference that resolves to 'myapp'. Projects whose reference
                        // resolves to another package are skipped without a log entry.
                        var packageIdFromProcess = action.Properties.Evaluate(packageReference.PackageId);
                        if (!string.Equals(packageId, packageIdFromProcess, StringComparison.OrdinalIgnoreCase))
                        {
                            //this doesn't relate as this package isn't pushed to the server
                            continue;
                        }

                        // An explicit channel id in the strategy wins; otherwise the first channel
                        // the query returns for the project is used.
                        var channel = !string.IsNullOrWhiteSpace(project.ReleaseCreationStrategy.ChannelId)
                            ? executor.Load<Channel>(project.ReleaseCreationStrategy.ChannelId)
                            : executor.Query<Channel>()
                                .Where("[ProjectId] = @projectId")
                                .Parameter("projectId", project.Id)
                                .First();

                        if (channel == null)
                        {
                            log.WarnFormat("No release created for project '{0}' when package {1} was pushed. Channel could not be loaded.",
                                project.Name, packageId);
                            continue;
                        }

                        // Guards against a strategy channel id that loads a channel belonging to
                        // another project.
                        if (channel.ProjectId != project.Id)
                        {
                            log.WarnFormat("No release created for project '{0}' when package {1} was pushed. The channel belongs to a different project.", project.Name, packageId);
                            continue;
                        }

                        // Version rules are checked against the strategy's package reference and
                        // the pushed version; a miss is logged and skips the project.
                        if (!channel.SatisfiesVersionRules(releaseCreationPackageReference, semanticPackageVersion))
                        {
                            log.WarnFormat("No release created for project '{0}' when package {1} version {2} was pushed. Version rules for channel {3} were not satisfied.",
                                project.Name, packageId, packageVersion, channel.Name);
                            continue;
                        }

                        // Looked up in the list preloaded before the loop. Null means the project
                        // and channel have no release yet, so the version checks below are skipped
                        // and a release is created.
                        var latestRelease = latestProjectChannelRelease.FirstOrDefault(l => l.ProjectId == project.Id && l.ChannelId == channel.Id);

                        if (latestRelease != null)
                        {
                            // check the new package version is actually greater than our last release, or we could be pushing 2  4.1 versions which would create 
                            // multiple unnecessary releases for releases that hadn't changed.
                            // we need to load the whole release to check the version is greater. The view would help in every case except a step that doesn't exist 
                            // in the latest release
                            var release = executor.Load<Release>(latestRelease.Id);

                            // Every package action whose references resolve to the pushed id is
                            // checked, not only the one the strategy names, since the pushed
                            // package may feed several steps.
                            foreach (var processAction in deploymentProcess.GetPackageActions())
                            {
                                // The pushed id is compared with each step's package id,
                                // after evaluating variables, as in the match above.
                                if (processAction.Packages.Any(pkg => packageId.Equals(processAction.Properties.Evaluate(pkg.PackageId), StringComparison.OrdinalIgnoreCase)))
                                {
                                    // The selected package is matched by action name and by the
                                    // strategy's package reference name, so the comparison uses
                                    // the version last chosen for this package in that step.
                                    var latestStepVersion = release.SelectedPackages.FirstOrDefault(packageStepVersion =>
                                        packageStepVersion.ActionName == processAction.Name &&
                                        packageReference.NameMatches(packageStepVersion.PackageReferenceName));

                                    if (latestStepVersion != null)
                                    {
                                        var semanticRelLatestPackageVersion = VersionFactory.CreateSemanticVersion(latestStepVersion.Version);
                                        // A pushed version equal to or lower than the release's
                                        // version blocks creation. With 4.1.0 in the latest
                                        // release, pushing 4.1.0 gives 0 and 4.0.0 gives -1, and
                                        // both skip. Pushing 4.2.0 gives 1 and leaves the flag
                                        // unset.
                                        if (semanticPackageVersion.CompareTo(semanticRelLatestPackageVersion) <= 0)
                                        {
                                            hasMatchingStep = true;
                                            log.WarnFormat("No release created for project '{0}' when package {1} version {2} was pushed.  Package version is not the greatest.  Automatic Release Creation is only applied for the greatest package version.",
                                                project.Name, packageId, packageVersion);
                                        }

                                        // Records that at least one matching step had a version in
                                        // the latest release, whether or not the pushed version
                                        // was greater.
                                        hasAMatchWithPackageDetails = true;
                                    }
                                    else
                                    {
                                        // The step references the package, but the latest release
                                        // holds no selected version for it.
                                        hasAMatchLackingPackageDetails = true;
                                    }
                                }
                            }

                            // Creation is blocked here only when every matching step lacked a
                            // version in the latest release. If any step had one, the steps
                            // lacking a version do not block it.
                            if (!hasAMatchWithPackageDetails && hasAMatchLackingPackageDetails)
                            {
                                log.WarnFormat("No release created for project '{0}' when package {1} version {2} was pushed. No matching step could be found in the latest release.",
                                    project.Name, packageId, packageVersion);
                                hasMatchingStep = true;
                            }
                        }

                        // if no step was found in the latest release, we don't want to create a new release (and we already logged the reason above)
                        if (hasMatchingStep) continue;

                        // Reached when there is no latest release, when no package action
                        // references the pushed id, or when every step with a version held an
                        // older one than the pushed version.
                        CreateRelease(packageId, packageVersion, project, deploymentProcess, channel.Id, builtInFeed);
                    }
                    catch (Exception ex)
                    {
                        // Tags the exception with the project id before logging, so the error can
                        // be tied to the project that failed.
                        ex.Data.Add("Project", project.Id);
                        log.Error(ex);
                    }
                }
            }
        }

        /// <summary>
        /// Builds the release with selections only for the pushed package, hands it to the release
        /// creation factory and records an event. Expected creation failures are logged as
        /// warnings, and other exceptions rise to the per-project catch in Evaluate.
        /// </summary>
        void CreateRelease(string packageId,
                           string packageVersion,
                           Project project,
                           DeploymentProcess deploymentProcess,
                           string channelId,
                           Feed builtInFeed)
        {
            // Assembled is stamped in UTC; the release's Id and Version are read only after the
            // factory call below.
            var release = new Release(spacePartition.GetSpaceId<Release>())
            {
                ProjectId = project.Id,
                ChannelId = channelId,
                Assembled = DateTimeOffset.UtcNow,
            };

            foreach (var action in deploymentProcess.GetPackageActions())
            {
                foreach (var pkg in action.Packages)
                {
                    // This is the same evaluated, case-insensitive match as in Evaluate, so every
                    // step whose references resolve to the pushed package gets a selection at the
                    // pushed version.
                    if (packageId.Equals(action.Properties.Evaluate(pkg.PackageId), StringComparison.OrdinalIgnoreCase))
                    {
                        // We add one package step version for each package reference, since
                        // they may have different package selection criteria
                        release.SelectedPackages.Add(new PackageStepVersion(action.Name, pkg.Name, packageVersion));
                    }
                }
            }

            try
            {
                // This transaction is separate from the read transaction in Evaluate, so this
                // release and its event are committed on their own.
                using (var usageTransaction = store.BeginTransaction(RetriableOperation.Delete | RetriableOperation.Update, "PackageEvaluator.CreateRelease"))
                {
                    var executor = usageTransaction.AsSystemRunner();
                    releaseCreationFactory.CreateRelease(executor, project, release, null);
                    var referencedProject = project;
                    // Built after the factory call, so release.Version and release.Id carry
                    // whatever that call set on the same object. The text reads as the project,
                    // the release version, the package id and the built-in feed name.
                    var evt = Event.Build(EventCategory.Created, spacePartition.GetSpaceId<Event>())
                        .AppendReference(referencedProject.Name, project.Id)
                        .Append(" release ")
                        .AppendReference(release.Version, release.Id)
                        .Append(" was automatically created because package ")
                        .Append(packageId)
                        .Append(" was pushed to the ")
                        .AppendReference(builtInFeed.Name, builtInFeed.Id)
                        .Append(" feed");
                    eventStore.Store(executor, evt, release);
                    // The commit comes after both the release and the event are written, so they
                    // are committed together.
                    usageTransaction.Commit();
                }

                try
                {
                    // Runs only after the commit, with the current principal's id; a failed
                    // assertion here is logged as a warning and the committed release stays.
                    lifecycleEvaluator.NotifyReleaseCreated(release.Id, OctopusPrincipal.Current.Id);
                }
                catch (FailedAssertionException ex)
                {
                    log.WarnFormat(ex, "Lifecycle evaluation failed after automatic release creation for project '{0}'", project.Name);
                }
            }
            catch (ReleaseCreationFailedException ex)
            {
                log.WarnFormat("Unable to automatically create a release for project '{0}' when package {1} version {2} was pushed: {3}", project.Name, packageId, packageVersion, ex.Message);
            }
            catch (DuplicateReleaseVersionException ex)
            {
                // The exception's message is passed as the format string itself.
                log.WarnFormat(ex.Message);
            }
        }
    }
}
