/*
 * Works out which packages and container images each action of a deployment plan must have before
 * machines are leased, and where each should be downloaded. Build picks the enabled package
 * actions that are planned and not skipped, then streams each one through GetRequiredPackages.
 * That method evaluates the action's variables and resolves each package reference's feed, version
 * and acquisition location through GetAcquisitionLocation and GetVersion. It also appends the
 * action's container image and yields one result per package. Missing feeds, versions or bad image
 * tags surface as ControlledFailureException, which aborts the whole build.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Variables;
using Octopus.Core.Packages;
using CalvaDor.ExecutionsV2.Model.PackageAcquisition;
using CalvaDor.ExecutionsV2.Model.Planning;
using CalvaDor.ExecutionsV2.Model.Process;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;
using CalvaDor.MessageContracts.Features.Feeds;
using Octopus.Shared;
using Octopus.TinyTypes;
using Octopus.Variables;
using Octopus.Variables.Special;
using Octopus.Versioning;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire
{
    /// <summary>
    /// Keeps no per-call state beyond its two injected dependencies, so one instance can serve many
    /// plans.
    /// </summary>
    public class RequiredPackageListBuilder : IRequiredPackageListBuilder
    {
        /// <summary>
        /// Passed to the manifest when building each action's variable definitions, so tag-scoped
        /// variables resolve for that action.
        /// </summary>
        readonly BaseTagTesterFactory tagTesterFactory;
        /// <summary>
        /// Queried once for each package that must be acquired, to find the machines needing it.
        /// </summary>
        readonly IDeploymentDependencyMachineProvider deploymentDependencyMachineProvider;

        public RequiredPackageListBuilder(BaseTagTesterFactory tagTesterFactory,
                                          IDeploymentDependencyMachineProvider deploymentDependencyMachineProvider)
        {
            this.tagTesterFactory = tagTesterFactory;
            this.deploymentDependencyMachineProvider = deploymentDependencyMachineProvider;
        }

        /// <summary>
        /// Returns results in action order, then package order within each action. An action
        /// qualifies only if a planned step lists its id, it is an enabled package action, and its
        /// id is not in the execution's SkipActions. An exception thrown for any action stops
        /// enumeration, so no partial list is returned.
        /// </summary>
        public async Task<List<DependencyRequiredByActionBeforeLeasing>> Build(ExecutionPlan plan,
                                                                                IReadOnlyCollection<FeedDto> feeds,
                                                                                ITaskLog taskLog,
                                                                                CancellationToken cancellationToken)
        {
            // We only need packages for the actions in the executed parts of the plan
            var plannedActionIds = plan.State.PlannedSteps
                                       .Where(s => s.Actions != null)
                                       .SelectMany(s => s.Actions)
                                       .Select(a => a.ActionId)
                                       .ToList();
            // The filtered actions are fixed into an array before being turned into an async
            // stream. SelectMany flattens each action's async sequence of results.
            return await plan.Process.GetEnabledPackageActions()
                             .Where(a => plannedActionIds.Contains(a.Id))
                             .Where(deploymentAction => !plan.Execution.SkipActions.Contains(deploymentAction.Id))
                             .ToArray()
                             .ToAsyncEnumerable()
                    .SelectMany(deploymentAction => GetRequiredPackages(plan, deploymentAction, feeds, taskLog, cancellationToken))
                    .ToListAsync(cancellationToken);
        }

        /// <summary>
        /// Async iterator whose token also reaches the machine lookup; EnumeratorCancellation lets
        /// a token supplied through ToListAsync flow into it.
        /// </summary>
        async IAsyncEnumerable<DependencyRequiredByActionBeforeLeasing> GetRequiredPackages(ExecutionPlan deploymentPlan,
                                                                                            ExecutionAction action,
                                                                                            IEnumerable<FeedDto> feeds,
                                                                                            ITaskLog taskLog,
                                                                                            [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            // Variables are built for this action alone, so package ids, feeds and versions can
            // differ between actions of the same plan.
            var actionVariables = new ImmutableVariableDictionary(deploymentPlan.Manifest
                .GetVariableDefinitions(tagTesterFactory, action, null, deploymentPlan.Process));

            // If this action is skippable, by default we don't need to download the packages
            var skippable = actionVariables.GetFlag(SpecialVariables.IndexActionVariableByKey(SpecialVariables.Action.IsSkipped, action.Name));
            // A skippable action yields nothing at all, not even "no package" entries, so none of
            // its packages appear in the final list.
            if (skippable)
                yield break;
            
            // Defaults to false when unset; the value is copied onto every result this action
            // yields.
            var useRawScript = actionVariables.GetFlag(SpecialVariables.UseRawScript, false);

            // Resolve the feed, version and acquisition location of each package the action references
            var actionPackages = action.Packages
                .Select(packageReference =>
                {
                    // The feed reference may be a variable expression; evaluation errors are
                    // ignored, and an empty or whitespace result is treated as a missing feed.
                    var packageFeedIdOrName = actionVariables.EvaluateIgnoringErrors(packageReference.FeedIdOrName?.Value);
                    if (string.IsNullOrWhiteSpace(packageFeedIdOrName))
                        throw new ControlledFailureException($"The package '{packageReference.PackageId}' is required by '{action.Name}', but no package feed has been specified.");

                    // SingleOrDefault gives null when no feed matches and throws when more than
                    // one matches. A null feed still flows on to the location and version helpers.
                    var feed = feeds.SingleOrDefault(x => x.IsMatch(packageFeedIdOrName.ToFeedIdOrName()));
                    var acquisitionLocation = GetAcquisitionLocation(actionVariables, packageReference.AcquisitionLocation, feed);
                    return new AcquisitionPackage(new PackageIdentity(
                            actionVariables.EvaluateIgnoringErrors(packageReference.PackageId),
                            GetVersion(packageReference, actionVariables, feed, action.Name),
                            packageFeedIdOrName),
                        packageReference.IsPrimaryPackage,
                        acquisitionLocation,
                        feed,
                        new ActionPackageReferenceName(
                            action.Id,
                            packageReference.Name,
                            packageReference.StepPackageInputsReferenceId));
                })
                .ToList();

            // If the action references a container image, we need to acquire that too
            if (!string.IsNullOrEmpty(action.Container?.Image))
            {
                // The image string is evaluated before being split into name and tag.
                var (imageName, imageTag) = DeploymentActionContainerUtil.SplitImageNameParts(actionVariables.EvaluateIgnoringErrors(action.Container.Image));
                var containerFeedIdOrName = actionVariables.EvaluateIgnoringErrors(action.Container.FeedIdOrName?.Value);
                if (string.IsNullOrWhiteSpace(containerFeedIdOrName))
                    throw new ControlledFailureException($"The image '{imageName}' is required by '{action.Name}', but no Docker registry has been specified.");

                // Looked up the same way as package feeds, so an unmatched registry leaves the
                // container's feed null.
                var feed = feeds.SingleOrDefault(x => x.IsMatch(containerFeedIdOrName.ToFeedIdOrName()));

                ContainerPackageIdentity containerIdentity;
                try
                {
                    // A tag that cannot be parsed as a Docker tag is rethrown as a controlled
                    // failure naming that tag.
                    containerIdentity = new ContainerPackageIdentity(imageName, VersionFactory.CreateDockerTag(imageTag), containerFeedIdOrName);
                }
                catch (Exception e)
                {
                    throw new ControlledFailureException($"Failed to create a container package identity with image tag {imageTag}", e);
                }

                // Container packages are never primary packages; they are always acquired on the execution target
                actionPackages.Add(new AcquisitionPackage(containerIdentity, false, PackageAcquisitionLocation.ExecutionTarget, feed,
                    new ActionPackageReferenceName(action.Id, imageName, null)));
            }

            // Each resolved package, the container included, produces exactly one result of one of
            // the two kinds.
            foreach (var package in actionPackages)
            {
                // Packages that are not acquired, or whose feed only allows them not to be acquired, need no download
                if (package.PackageAcquisitionLocation == PackageAcquisitionLocation.NotAcquired || package.Feed != null && package.Feed.PackageAcquisitionLocationOptions.All(l => l == PackageAcquisitionLocation.NotAcquired))
                {
                    // Keeps the identity so later stages can still see the package reference even
                    // though nothing is downloaded.
                    yield return new NoPackageRequiredByActionBeforeLeasing(package.ActionPackageReferenceName, package.PackageIdentity, useRawScript);
                    continue;
                }

                // The list handed over uses the same rule as the check above, so it holds every
                // acquired package of the action, including the current one. It is rebuilt on each
                // loop pass.
                var machinesRequiringPackage = await deploymentDependencyMachineProvider.GetMachinesRequiringPackage(
                    deploymentPlan,
                    action,
                    actionVariables,
                    actionPackages.Where(p => p.PackageAcquisitionLocation != PackageAcquisitionLocation.NotAcquired
                                              && (p.Feed == null || !p.Feed.PackageAcquisitionLocationOptions.All(l =>
                                                  l == PackageAcquisitionLocation.NotAcquired)))
                                  .Select(p => p.PackageIdentity)
                                  .ToList(),
                    package.PackageIdentity,
                    taskLog,
                    cancellationToken);

                // For example, a primary package resolved to Server with the
                // ShouldDownloadOnTentacle flag set gives true. A non-primary package at Server
                // gives false unless the action has MustDownloadPackageOnTarget. The container
                // image is always true because it was added with ExecutionTarget.
                var shouldDownloadOnTentacle = package.PackageAcquisitionLocation == PackageAcquisitionLocation.ExecutionTarget
                                               || (package.IsPrimaryPackage
                                                   && actionVariables.GetFlag(SpecialVariables.Action.Package.ShouldDownloadOnTentacle)
                                               ) ||
                                               action.MustDownloadPackageOnTarget;

                yield return new PackageRequiredByActionBeforeLeasing(
                    package.ActionPackageReferenceName,
                    package.PackageIdentity,
                    shouldDownloadOnTentacle,
                    useRawScript,
                    machinesRequiringPackage);
            }
        }

        /// <summary>
        /// A null location string is evaluated as empty. Parsing ignores case, so "executiontarget"
        /// gives ExecutionTarget. An empty or unparsable value such as "nonsense" falls back to the
        /// first location the feed allows.
        /// </summary>
        static PackageAcquisitionLocation GetAcquisitionLocation(ImmutableVariableDictionary actionVariables,
                                                                 string? packageAcquisitionLocation,
                                                                 FeedDto? feed)
        {
            var packageAcquisitionLocationString = actionVariables.EvaluateIgnoringErrors(packageAcquisitionLocation
                                                                                          ?? "");
            if (string.IsNullOrEmpty(packageAcquisitionLocationString) ||
                !Enum.TryParse<PackageAcquisitionLocation>(
                    packageAcquisitionLocationString,
                    true,
                    out var parsedPackageAcquisitionLocation))
            {
                return feed.PackageAcquisitionLocationOptions.First();
            }

            return parsedPackageAcquisitionLocation;
        }

        /// <summary>
        /// A primary package reads the single package version variable, while others read the
        /// per-name variable for their reference name. A missing or whitespace version fails with a
        /// message naming the package and action. Parsing uses the feed type's default version
        /// format, or Semver when no feed matched. Parse errors are wrapped with their message.
        /// </summary>
        IVersion GetVersion(ExecutionPackageReference packageReference,
                            IImmutableVariableDictionary actionVariables,
                            FeedDto feed,
                            string actionName)
        {
            var packageVersion = packageReference.IsPrimaryPackage
                                     ? actionVariables.Get(SpecialVariables.Action.Package.PackageVersion)
                                     : actionVariables.Get(
                                         SpecialVariables.Action.Packages.PackageVersion(packageReference.Name));
            if (string.IsNullOrWhiteSpace(packageVersion))
                throw new ControlledFailureException(
                    $"The package '{packageReference.PackageId}' is required by '{actionName}', but no version has been specified.");

            try
            {
                return VersionFactory.CreateVersion(packageVersion, feed?.FeedType.DefaultVersionFormat() ?? VersionFormat.Semver);
            }
            catch (Exception e)
            {
                throw new ControlledFailureException($"Could not parse version '{packageVersion}' because: {e.Message}", e);
            }
        }

        /// <summary>
        /// Immutable holder that links a resolved package to its feed and reference name between
        /// resolution and the yielded results.
        /// </summary>
        class AcquisitionPackage
        {
            public AcquisitionPackage(PackageIdentity packageIdentity, bool isPrimaryPackage, PackageAcquisitionLocation packageAcquisitionLocation, FeedDto feed, ActionPackageReferenceName actionPackageReferenceName)
            {
                PackageIdentity = packageIdentity;
                IsPrimaryPackage = isPrimaryPackage;
                PackageAcquisitionLocation = packageAcquisitionLocation;
                Feed = feed;
                ActionPackageReferenceName = actionPackageReferenceName;
            }

            internal PackageIdentity PackageIdentity { get; }
            internal bool IsPrimaryPackage { get; }
            internal PackageAcquisitionLocation PackageAcquisitionLocation { get; }
            internal FeedDto Feed { get; }
            internal ActionPackageReferenceName ActionPackageReferenceName { get; }
        }
    }
}
