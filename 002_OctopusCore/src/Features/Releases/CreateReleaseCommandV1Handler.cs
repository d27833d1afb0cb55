/*
 * Creates a release from a command-line style request. It loads the project by name and checks
 * that a Git reference is present exactly when the project's persistence calls for one. It then
 * registers the requested package versions and Git resource references with their resolvers before
 * any plan is built, and builds a release plan for a named channel or picks one from every
 * channel's plan. The version number is taken from the plan, the plan is checked against channel
 * rules, and an existing release may be returned instead. Otherwise an internal create command is
 * sent through the mediator, with release notes falling back to deployment settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Git;
using Octopus.Core.Features.Packages;
using Octopus.Core.Features.Releases.CreateReleases;
using Octopus.Core.Features.Releases.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentSettings;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using Octopus.Versioning;
using Octopus.Versioning.Octopus;
using Serilog;

namespace Octopus.Core.Features.Releases
{
    public class CreateReleaseCommandV1Handler : IHandleCommand<CreateReleaseCommandV1, CreateReleaseResponseV1>
    {
        /// <summary>
        /// The mediator serves both the lookups (project, channels, existing release, deployment
        /// settings) and the final create command, and it is also handed to the plan builder.
        /// </summary>
        private readonly IMediator mediator;
        private readonly ILogger log;
        readonly IReleasePlanBuilder releasePlanBuilder;
        private readonly IPackageVersionResolver packageVersionResolver;
        private readonly IGitResourceGitRefResolver gitResourceGitRefResolver;

        public CreateReleaseCommandV1Handler(IMediator mediator,
            ILogger log,
            IReleasePlanBuilder releasePlanBuilder,
            IPackageVersionResolver packageVersionResolver,
            IGitResourceGitRefResolver gitResourceGitRefResolver)
        {
            this.mediator = mediator;
            this.log = log;
            this.releasePlanBuilder = releasePlanBuilder;
            this.packageVersionResolver = packageVersionResolver;
            this.gitResourceGitRefResolver = gitResourceGitRefResolver;
        }

        /// <summary>
        /// Handler for new CLI workflow processing
        /// </summary>
        /// <exception cref="ApplicationException"></exception>
        public async Task<CreateReleaseResponseV1> Handle(CreateReleaseCommandV1 command, CancellationToken cancellationToken)
        {
            // The project resolved here supplies the id, name, persistence settings and notes
            // template that every later step relies on.
            var project = (await mediator.Request(new GetProjectByNameRequest(command.ProjectName), cancellationToken).ConfigureAwait(false)).Resource;

            // Validation runs before the resolvers are configured or any plan is built, so a
            // missing or unexpected Git reference fails without further lookups.
            ValidateProjectPersistenceRequirements(command, project);
            ConfigurePackageVersions(command);
            ConfigureGitResourceGitRefs(command);

            // The version number is derived after the plan because the template-based and
            // package-step-based fallbacks read the plan's release template.
            var plan = await BuildReleasePlan(command, project, cancellationToken).ConfigureAwait(false);
            var versionNumber = GetVersionNumber(command, plan);
            // The plan table is logged before any of the checks below can throw, so the per-step
            // details that the exception messages point to ("See the errors above") are already in
            // the log. A non-viable plan is logged at Warning instead of Information.
            log.Write(plan.IsViableReleasePlan() ? Serilog.Events.LogEventLevel.Information : Serilog.Events.LogEventLevel.Warning, "Release plan for {Project:l} {Version:l}{NewLine}{Plan:l}", project.Name, versionNumber, Environment.NewLine, plan.FormatAsTable());

            // The checks run in a fixed order: unresolved package versions, a channel with no
            // enabled steps, package version rule violations, then Git reference rules. The first
            // failure stops creation.
            if (plan.HasUnresolvedSteps())
            {
                throw new ApplicationException("Package versions could not be resolved for one or more of the package packageSteps in this release. See the errors above for details. Either ensure the latest version of the package can be automatically resolved, or set the version to use specifically by using the Packages argument.");
            }

            if (!plan.ChannelHasAnyEnabledSteps())
            {
                throw new ApplicationException($"Channel {plan.Channel.Name} has no available steps");
            }

            if (plan.HasStepsViolatingChannelVersionRules())
            {
                // IgnoreChannelRules turns this failure into a warning. The same flag is also
                // passed on to the create command below.
                if (command.IgnoreChannelRules)
                {
                    log.Warning("At least one step violates the package version rules for the Channel '{Channel:l}'. Forcing the release to be created ignoring these rules...", plan.Channel.Name);
                }
                else
                {
                    throw new ApplicationException($"At least one step violates the package version rules for the Channel '{plan.Channel.Name}'. Either correct the package versions for this release, let Octopus select the best channel by omitting the {nameof(command.ChannelName)} argument, select a different channel using the {nameof(command.ChannelName)} argument, or ignore these version rules altogether by using the {nameof(command.IgnoreChannelRules)} argument.");
                }
            }

            // Git reference rules are checked only for version-controlled projects, because other
            // projects were already rejected above if they supplied a GitRef.
            if (project.IsVersionControlled && !plan.GitReferenceSatisfiesChannelGitReferenceRules())
            {
                if (command.IgnoreChannelRules)
                {
                    log.Warning("The Git reference '{GitRef:l}' does not satisfy the Git reference rules for the Channel '{Channel:l}'. Forcing the release to be created ignoring these rules...", command.GitRef?.Value, plan.Channel.Name);
                }
                else
                {
                    throw new ApplicationException($"The Git reference '{command.GitRef?.Value}' does not satisfy the Git reference rules for the Channel '{plan.Channel.Name}'. Either correct the Git reference for this release, let Octopus select the best channel by omitting the {nameof(command.ChannelName)} argument, select a different channel using the {nameof(command.ChannelName)} argument or ignore these version rules altogether by using the {nameof(command.IgnoreChannelRules)} argument.");
                }
            }

            // When the version lookup succeeds, the existing release's id and version are returned
            // and nothing is created. A failed lookup falls through to normal creation.
            if (command.IgnoreIfAlreadyExists)
            {
                log.Debug("Checking for existing release for {Project:l} {Version:l} because you specified {Argument:l}...",
                    project.Name, versionNumber, nameof(command.IgnoreIfAlreadyExists));

                try
                {
                    var existingRelease = (await mediator.Request(new GetProjectReleaseByVersionRequest(command.ProjectName, new OctopusVersionParser().Parse(versionNumber)), cancellationToken).ConfigureAwait(false)).Resource;

                    log.Information("A release of {Project:l} with the number {Version:l} already exists, and you specified {Argument:l}, so we won't even attempt to create the release.",
                        project.Name, versionNumber, nameof(command.IgnoreIfAlreadyExists));
                    return new CreateReleaseResponseV1(existingRelease.Id, existingRelease.Version);
                }
                catch (Exception)
                {
                    // Will only get an exception if a release does not exist
                    log.Debug("No release exists - the coast is clear!");
                }
            }

            log.Debug("Creating release...");

            // Notes come from the command when present; otherwise they come from the deployment
            // settings or the project's template.
            var releaseNotes = await ReleaseNotesFallBackToDeploymentSettings(command, project, cancellationToken);

            var selectedGit = plan.GetSelectedGitResources();

            // The channel id is converted only when the plan's channel has one, so ChannelId can
            // be null. Packages and Git resources come from the plan's selections, not directly
            // from the command.
            var createReleaseCommand = new CreateReleaseCommand(command.SpaceId, project.Id.ToProjectId(), versionNumber)
            {
                IgnoreChannelRules = command.IgnoreChannelRules,
                ChannelId = plan.Channel.Id?.ToChannelId(),
                ReleaseNotes = releaseNotes,
                SelectedPackages = plan.GetSelectedPackages(),
                SelectedGitResources = selectedGit,
                CustomFields = command.CustomFields,
            };
            // The snapshot reference is attached only when a GitRef was supplied. The GitCommit is
            // copied as is and may be null.
            if (command.GitRef is not null)
            {
                createReleaseCommand.VersionControlReference = new SnapshotGitReferenceResource()
                {
                    GitRef = command.GitRef!.Value,
                    GitCommit = command.GitCommit,
                };
            }

            var release = (await mediator.Do(createReleaseCommand, cancellationToken)).Release;
            log.Information("Release {Version:l} created successfully!", release.Version);

            // The commit line is logged only when the created release reports a non-empty commit
            // on its version control reference.
            if (!string.IsNullOrEmpty(release.VersionControlReference?.GitCommit))
            {
                log.Information("Release created from commit {Commit:l} of git reference {GitRef:l}.", release.VersionControlReference!.GitCommit, release.VersionControlReference!.GitRef);
            }

            return new CreateReleaseResponseV1(release.Id, release.Version);
        }

        /// <summary>
        /// A non-empty PackageVersion becomes the resolver's default, and it is applied even when
        /// Packages is null. Each entry in Packages is then added individually.
        /// </summary>
        void ConfigurePackageVersions(CreateReleaseCommandV1 command)
        {
            if (!string.IsNullOrEmpty(command.PackageVersion))
            {
                packageVersionResolver.Default(command.PackageVersion);
            }

            if (command.Packages == null)
                return;

            foreach (var package in command.Packages)
            {
                packageVersionResolver.Add(package);
            }
        }

        /// <summary>
        /// Each Git resource entry is handed to the resolver. A null collection leaves the resolver
        /// unchanged.
        /// </summary>
        void ConfigureGitResourceGitRefs(CreateReleaseCommandV1 command)
        {
            if (command.GitResources == null)
                return;

            foreach (var gitResource in command.GitResources)
            {
                gitResourceGitRefResolver.Add(gitResource);
            }
        }

        /// <summary>
        /// The sources are tried in order: the command's ReleaseVersion, the template's
        /// NextVersionIncrement, then the version of the template's versioning package step.
        /// Example: with ReleaseVersion null and NextVersionIncrement "1.2.3", the result is
        /// "1.2.3". A ReleaseVersion of "  " is non-null, so it is chosen, and the whitespace check
        /// below then throws rather than falling back to the template.
        /// </summary>
        string GetVersionNumber(CreateReleaseCommandV1 command, ReleasePlan plan)
        {
            var version = string.Empty;

            if (command.ReleaseVersion != null)
            {
                version = command.ReleaseVersion;
                log.Debug("Using version number provided on command-line: {Version:l}", version);
            }
            else if (!string.IsNullOrWhiteSpace(plan.ReleaseTemplate.NextVersionIncrement))
            {
                version = plan.ReleaseTemplate.NextVersionIncrement;
                log.Debug("Using version number from release template: {Version:l}", version);
            }
            else if (!string.IsNullOrWhiteSpace(plan.ReleaseTemplate.VersioningPackageStepName))
            {
                // The step name and package reference name together identify which package's
                // selected version becomes the release number.
                version = plan.GetActionVersionNumber(plan.ReleaseTemplate.VersioningPackageStepName, plan.ReleaseTemplate.VersioningPackageReferenceName);
                log.Debug("Using version number from package step: {Version:l}", version);
            }

            if (string.IsNullOrWhiteSpace(version))
            {
                throw new ApplicationException("A version number was not specified and could not be automatically selected.");
            }

            return version;
        }

        /// <summary>
        /// Returns null when the mediator response carries no resource. The caller turns that null
        /// into an error.
        /// </summary>
        async Task<ChannelResource?> GetMatchingChannel(CalvaDor.MessageContracts.Features.Spaces.SpaceId spaceId, ProjectName projectName, ChannelName channelName, CancellationToken cancellationToken)
        {
            var response = await mediator.Request(new GetProjectChannelByNameRequest(spaceId, projectName, channelName), cancellationToken).ConfigureAwait(false);
            return response.Resource;
        }

        /// <summary>
        /// A non-blank ChannelName forces a single plan for that channel and throws
        /// ArgumentException if the channel is not found. A blank or null ChannelName leads to
        /// automatic selection across all channels.
        /// </summary>
        async Task<ReleasePlan> BuildReleasePlan(CreateReleaseCommandV1 command, ProjectResource project, CancellationToken cancellationToken)
        {
            if (!string.IsNullOrWhiteSpace(command.ChannelName?.Value))
            {
                log.Information("Building release plan for channel '{Channel:l}'...", command.ChannelName);
                var channel = await GetMatchingChannel(command.SpaceId, command.ProjectName, command.ChannelName!, cancellationToken).ConfigureAwait(false);

                if (channel == null)
                {
                    throw new ArgumentException($"Unable to locate channel '{command.ChannelName}' in project {command.ProjectName}");
                }

                return await releasePlanBuilder.Build(command.SpaceId, mediator, project, channel, command.PackagePrerelease, command.GitRef, command.GitCommit, cancellationToken).ConfigureAwait(false);
            }

            log.Debug("Automatically selecting the best channel for this release...");
            return await AutoSelectBestReleasePlanOrThrow(command, project, cancellationToken).ConfigureAwait(false);
        }

        async Task<IEnumerable<ChannelResource>> GetChannels(CalvaDor.MessageContracts.Features.Spaces.SpaceId spaceId, ProjectResource project, CancellationToken cancellationToken)
        {
            var response = await mediator.Request(new Channels.MessageContracts.GetChannelsRequestV2(spaceId, project.Id.ToProjectId()), cancellationToken).ConfigureAwait(false);
            return response.Channels.Items;
        }

        /// <summary>
        /// A plan is built for every channel in sequence, and channels with no enabled steps are
        /// only warned about, not dropped. Selection works on the viable plans. With none, it
        /// throws and lists all plans. With exactly one, it returns that plan. With several, it
        /// returns the first plan whose channel is the default. Example: three channels with two
        /// viable, one of them the default, yields the default channel's plan. Two viable plans
        /// with neither default throws, listing both the viable and the unviable plans.
        /// </summary>
        async Task<ReleasePlan> AutoSelectBestReleasePlanOrThrow(CreateReleaseCommandV1 command, ProjectResource project, CancellationToken cancellationToken)
        {
            var channels = await GetChannels(command.SpaceId, project, cancellationToken).ConfigureAwait(false);
            var releasePlans = new List<ReleasePlan>();
            foreach (var channel in channels)
            {
                log.Information("Building a release plan for Channel '{Channel:l}'...", channel.Name);

                var releasePlan = await releasePlanBuilder.Build(command.SpaceId, mediator, project, channel, command.PackagePrerelease, command.GitRef, command.GitCommit, cancellationToken).ConfigureAwait(false);
                releasePlans.Add(releasePlan);
                if (!releasePlan.ChannelHasAnyEnabledSteps())
                {
                    log.Warning("Channel {ChannelName} does not contain any packageSteps", channel.Name);
                }
            }

            var viablePlans = releasePlans.Where(p => p.IsViableReleasePlan()).ToArray();
            if (viablePlans.Length == 0)
            {
                throw new ApplicationException("There are no viable release plans in any channels using the provided arguments. The following release plans were considered:" + Environment.NewLine + string.Join(Environment.NewLine, releasePlans.Select(p => p.FormatAsTable())));
            }

            if (viablePlans.Length == 1)
            {
                var onlyPlan = viablePlans.Single();
                log.Information("Selected the release plan for Channel '{Channel:l}' - it is a perfect match", onlyPlan.Channel.Name);
                return onlyPlan;
            }

            if (viablePlans.Length > 1)
            {
                if (viablePlans.Any(p => p.Channel.IsDefault))
                {
                    var selectedChannel = viablePlans.First(p => p.Channel.IsDefault);
                    log.Information("Selected the release plan for Channel '{Channel:l}' - there were multiple matching Channels ({AllChannels:l}) so we selected the default channel.", selectedChannel.Channel.Name, string.Join(",", viablePlans.Select(p => p.Channel.Name)));
                    return selectedChannel;
                }
            }

            throw new ApplicationException($"There are {viablePlans.Length} viable release plans using the provided arguments so we cannot auto-select one. The viable release plans are:{Environment.NewLine}{string.Join(Environment.NewLine, viablePlans.Select(p => p.FormatAsTable()))}{Environment.NewLine}{"The unviable release plans are:"}{Environment.NewLine}{string.Join(Environment.NewLine, releasePlans.Except(viablePlans).Select(p => p.FormatAsTable()))}");
        }

        /// <summary>
        /// The command's notes win when they are not blank. Otherwise the deployment settings are
        /// requested at the GitCommit, or at the GitRef value when no commit is given; for
        /// non-version-controlled projects both are null.
        /// </summary>
        async Task<string> ReleaseNotesFallBackToDeploymentSettings(CreateReleaseCommandV1 command, ProjectResource project, CancellationToken cancellationToken)
        {
            if (!string.IsNullOrWhiteSpace(command.ReleaseNotes))
                return command.ReleaseNotes!;

            var deploymentSettings = await mediator.Request(
                new GetDeploymentSettingsRequestV1(project.Id.ToProjectId())
                {
                    GitObject = command.GitCommit ?? command.GitRef?.Value
                },
                cancellationToken
            ).ConfigureAwait(false);

            // Fallback chain: the deployment settings template, then the project's template, then
            // an empty string, so the result is never null.
            return deploymentSettings.Resource?.ReleaseNotesTemplate ?? project.ReleaseNotesTemplate ?? string.Empty;
        }

        /// <summary>
        /// Two rules apply: a project with Git persistence settings requires a GitRef, and a
        /// project that is not version controlled must not receive one. Only the GitRef's presence
        /// is tested here.
        /// </summary>
        void ValidateProjectPersistenceRequirements(CreateReleaseCommandV1 command, ProjectResource project)
        {
            var gitRefIsProvided = command.GitRef is not null;
            if (project.PersistenceSettings is GitPersistenceSettingsResource && !gitRefIsProvided)
            {
                throw new ApplicationException("No GitRef value provided. Please provide the GitRef argument passing the branch name or commit that contains the project details for this release.");
            }

            if (!project.IsVersionControlled && gitRefIsProvided)
            {
                throw new ApplicationException("Since the provided project is not a version controlled project, the GitCommit and GitRef arguments are not supported for this command.");
            }
        }
    }
}
