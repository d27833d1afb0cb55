/*
 * Gathers what each Git-filtered project trigger needs before it can act: the project, the target
 * channel, the deployment process with template steps expanded, the channel's variables and the
 * channel's latest release. From these it builds, for each trigger source, a GitTriggerSource with
 * an evaluated repository URI and branch, a credential, path filters and the ref and commit last
 * released. LoadGitTriggerData batch-fetches projects and channels first, then loads releases, the
 * process and variables trigger by trigger inside a try. GetEnabledProjectGitTriggers can supply
 * its input: the Git-filtered triggers that are not disabled. CreateGitRepositoryReference turns a
 * stored ref and commit into a typed reference.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.ProcessTemplates;
using Octopus.Core.Features.ProjectTriggers;
using Octopus.Core.Features.Tags;
using Octopus.Core.Features.Variables;
using Octopus.Core.Model;
using Octopus.Core.Model.GitCredentials;
using Octopus.Core.Model.GitCredentials.PlatformHub;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Projects.ProjectTrigger;
using Octopus.Core.Persistence;
using Octopus.Core.Resources.Triggers;
using Octopus.Core.VersionControlSystemStorage;
using Octopus.Diagnostics;
using Octopus.Git;
using Octopus.Git.Repositories.References;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Git;
using CalvaDor.Orchestration.Logging.ProjectTrigger;
using Octopus.Variables;

namespace CalvaDor.Orchestration.ServerTasks.GitTriggers
{
    public class GitTriggerLoader
    {
        private readonly IDocumentStore<Project, string> projectDocumentStore;
        private readonly IDocumentStore<Channel, string> channelDocumentStore;
        private readonly IDocumentStore<Release, ReleaseId> releaseDocumentStore;
        private readonly IDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessDocumentStore;
        private readonly IDocumentStore<ProjectTrigger, string> projectTriggerDocumentStore;
        private readonly IVariableLoader variableLoader;
        private readonly TagTesterFactory tagTesterFactory;
        private readonly IProcessTemplateStepExpander processTemplateStepExpander;

        public GitTriggerLoader(
            IDocumentStore<Project, string> projectDocumentStore,
            IDocumentStore<Channel, string> channelDocumentStore,
            IDocumentStore<Release, ReleaseId> releaseDocumentStore,
            IDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessDocumentStore,
            IDocumentStore<ProjectTrigger, string> projectTriggerDocumentStore,
            IVariableLoader variableLoader,
            TagTesterFactory tagTesterFactory,
            IProcessTemplateStepExpander processTemplateStepExpander)
        {
            this.projectDocumentStore = projectDocumentStore;
            this.channelDocumentStore = channelDocumentStore;
            this.releaseDocumentStore = releaseDocumentStore;
            this.deploymentProcessDocumentStore = deploymentProcessDocumentStore;
            this.projectTriggerDocumentStore = projectTriggerDocumentStore;
            this.variableLoader = variableLoader;
            this.tagTesterFactory = tagTesterFactory;
            this.processTemplateStepExpander = processTemplateStepExpander;
        }

        /// <summary>
        /// The returned dictionary is keyed by trigger and holds either a success carrying a
        /// GitTrigger or a failure message; triggers skipped below get no key at all, so callers
        /// cannot assume every input trigger appears in the result.
        /// </summary>
        public async Task<IDictionary<ProjectTrigger, GitTriggerLoadResult>> LoadGitTriggerData(
            IReadOnlyCollection<ProjectTrigger> gitTriggers,
            ITriggerLogs triggerLogs,
            CancellationToken cancellationToken)
        {
            // Projects and channels are fetched once for the whole batch using distinct ids, so
            // ten triggers on one project cost a single project lookup; channel ids are taken only
            // from CreateReleaseAction actions.
            var allProjects = await projectDocumentStore.TryGetManyAsync(gitTriggers.Select(t => t.ProjectId.Value).Distinct().ToArray(),
                                                                         cancellationToken);
            var allChannels = await channelDocumentStore.TryGetManyAsync(
                gitTriggers.Select(t => t.Action).OfType<CreateReleaseAction>().Select(a => a.ChannelId.Value).Distinct().ToArray(), cancellationToken);

            var result = new Dictionary<ProjectTrigger, GitTriggerLoadResult>();
            foreach (var gitTrigger in gitTriggers)
            {
                var triggerLog = triggerLogs.GetLogForTrigger(gitTrigger);

                // Both the action and the filter must have the expected types; a trigger failing
                // either check is logged at verbose level and left out of the result.
                if (gitTrigger.Action is not CreateReleaseAction action || gitTrigger.Filter is not GitFilter triggerFilter)
                {
                    triggerLog.Verbose("Skipping trigger as it is not a Git trigger");
                    continue;
                }

                // These lookups run before the try, so if TryGetManyAsync returned no match or
                // more than one for an id, the exception from Single leaves LoadGitTriggerData
                // rather than becoming a Failed result for this trigger.
                var project = allProjects.Single(p => p.Id == gitTrigger.ProjectId.Value);
                var channel = allChannels.Single(c => c.Id == action.ChannelId.Value);

                try
                {
                    //Find the latest releases for each project/channel
                    var allLatestProjectReleases = await releaseDocumentStore.GetLatestByProjectChannelQuery(project.Id.ToProjectId().Value)
                        .ToListAsync(cancellationToken);

                    // A version-controlled project reads its process from its default branch,
                    // while any other project uses the database id derived from the project id;
                    // TryExpand then expands process template steps so their actions can be
                    // matched by slug below.
                    var deploymentProcessIdentifier = project.PersistenceSettings is GitPersistenceSettings dcsSettings
                                                          ? (DeploymentProcessIdentifier)new DeploymentProcessGitId(project.Id.ToProjectId(),
                                                                                       dcsSettings.DefaultBranch)
                                                          : DeploymentProcessDatabaseId.DeriveDatabaseIdFromProjectId(
                                                              project.Id.ToProjectId());
                    var deploymentProcess = await processTemplateStepExpander.TryExpand(
                        await deploymentProcessDocumentStore.GetAsync(deploymentProcessIdentifier, cancellationToken),
                        cancellationToken);

                    // Null when the channel has no release yet, which leaves every source built
                    // below without a last-released reference.
                    var latestChannelRelease = allLatestProjectReleases.FirstOrDefault(releaseId => releaseId.ChannelId == channel.Id.ToChannelId());

                    var gitTriggerSources = new List<GitTriggerSource>();

                    // Loaded once per trigger and reused both for the channel-applicability checks
                    // and for evaluating URI and branch expressions.
                    var variables = await GetVariables(project, channel, deploymentProcess, cancellationToken);

                    // Each source can add zero, one or two entries: one for an action with an
                    // external Git dependency and one for an action using the project's own
                    // repository. A source that matches neither adds nothing and logs nothing.
                    foreach (var triggerSource in triggerFilter.Sources)
                    {
                        // The first enabled action wins that applies to this channel under the
                        // loaded variables, has the source's slug and declares a Git dependency
                        // with the source's dependency name.
                        var matchingExternalDeploymentAction = deploymentProcess.GetEnabledActionsWithExternalGitRepositoryDependency()
                                                                                .FirstOrDefault(a => a.AppliesToChannel(channel, new ReadOnlyVariableCollection(variables), tagTesterFactory) &&
                                                                                                     triggerSource.DeploymentActionSlug == a.Slug.ToDeploymentActionSlug() &&
                                                                                                     a.GitDependencies.Any(g => g.Name == triggerSource.GitDependencyName));

                        if (matchingExternalDeploymentAction is not null)
                        {
                            // The match condition above ensures a dependency with this name
                            // exists, so gitDependency is non-null when its Name and
                            // GitCredentialId are read below.
                            var gitDependency = matchingExternalDeploymentAction.GitDependencies.FirstOrDefault(g => g.Name == triggerSource.GitDependencyName);
                            // The Git resource the latest channel release selected for this action
                            // and dependency name; null when there is no release or it selected
                            // none, in which case the source gets a null reference.
                            var gitResourceReference = latestChannelRelease
                                                           ?.GetSelectedGitResourceReferences(matchingExternalDeploymentAction)
                                                           .FirstOrDefault(g => g.GitResourceReferenceName == triggerSource.GitDependencyName);

                            // The stored URI and branch may contain variable expressions; if
                            // either fails to evaluate, the thrown exception is caught below and
                            // the whole trigger becomes a Failed result.
                            var (uri, branch) = EvaluateUrlAndBranchVariables(variables, gitDependency?.RepositoryUri, gitDependency?.DefaultBranch,
                                                                              project, channel, matchingExternalDeploymentAction);

                            // A dependency with a credential id gets a PlatformHub reference
                            // credential when its action comes from a process template step and a
                            // plain reference credential otherwise; one without an id gets an
                            // anonymous credential.
                            gitTriggerSources.Add(new GitTriggerSource(matchingExternalDeploymentAction, gitDependency.Name, uri, branch,
                                                                       gitDependency.GitCredentialId is not null
                                                                           ? matchingExternalDeploymentAction.IsFromAnyProcessTemplateStep()
                                                                               ? new PlatformHubReferenceGitRepositoryAccessCredential(gitDependency.GitCredentialId)
                                                                               : new ReferenceGitRepositoryAccessCredential(gitDependency.GitCredentialId)
                                                                           : new AnonymousGitRepositoryAccessCredential(),
                                                                       triggerSource.IncludeFilePaths,
                                                                       triggerSource.ExcludeFilePaths,
                                                                       gitResourceReference is not null
                                                                           ? CreateGitRepositoryReference(
                                                                               gitResourceReference.GitReference.GitRef.ToGitRef(),
                                                                               gitResourceReference.GitReference.GitCommit.ToGitCommit())
                                                                           : null));
                        }

                        // Matching here checks only the slug and channel applicability, because
                        // these actions use the project's own repository rather than a named
                        // dependency.
                        var matchingProjectDeploymentAction = deploymentProcess.GetEnabledActionsWithProjectGitRepositoryDependency()
                                                                               .FirstOrDefault(a => a.AppliesToChannel(channel, new ReadOnlyVariableCollection(variables), tagTesterFactory) &&
                                                                                                    triggerSource.DeploymentActionSlug == a.Slug.ToDeploymentActionSlug());

                        if (matchingProjectDeploymentAction is not null)
                        {
                            // Only version-controlled projects have a repository to watch, so a
                            // match on any other project adds nothing. The entry takes an empty
                            // dependency name, the project's URL, default branch and credentials,
                            // and the ref and commit recorded on the latest channel release.
                            if (project.PersistenceSettings is GitPersistenceSettings gitPersistenceSettings)
                            {
                                gitTriggerSources.Add(new GitTriggerSource(matchingProjectDeploymentAction, "", gitPersistenceSettings.Url,
                                                                           gitPersistenceSettings.DefaultBranch.Value,
                                                                           gitPersistenceSettings.Credentials,
                                                                           triggerSource.IncludeFilePaths,
                                                                           triggerSource.ExcludeFilePaths,
                                                                           latestChannelRelease?.VersionControlReference is not null
                                                                               ? CreateGitRepositoryReference(
                                                                                   latestChannelRelease.VersionControlReference.GitRef.ToGitRef(),
                                                                                   latestChannelRelease.VersionControlReference.GitCommit.ToGitCommit())
                                                                               : null));
                            }
                        }
                    }

                    // Success is recorded even when no source matched, so a GitTrigger may carry
                    // an empty source list.
                    result.Add(gitTrigger, GitTriggerLoadResult.Success(new GitTrigger(gitTrigger, project, channel, gitTriggerSources)));
                }
                catch (Exception ex)
                {
                    // The same message goes to the trigger's own log and into the Failed result,
                    // so the failure is visible in both places.
                    triggerLog.Error($"An error has occurred loading data for trigger {gitTrigger.Name}: {ex.Message}");
                    result.Add(gitTrigger,
                               GitTriggerLoadResult.Failed($"An error has occurred loading data for trigger {gitTrigger.Name}: {ex.Message}"));
                }
            }

            return result;
        }

        private async Task<VariableCollection> GetVariables(Project project, Channel channel, DeploymentProcess deploymentProcess, CancellationToken cancellationToken)
        {
            // Variables are loaded for the project reference built from the project's path,
            // together with the channel and the expanded process, so scoping can see the process's
            // steps.
            var projectReference = ProjectReference.FromProjectPath(project, project.ToProjectPath());
            return await variableLoader.Load(projectReference, channel, deploymentProcess, null, null, cancellationToken);
        }

        private (string uri, string branch) EvaluateUrlAndBranchVariables(VariableCollection loadedVariables, string? uri, string? branch, Project project,
                                                                          Channel channel, DeploymentAction deploymentAction)
        {
            // The scope names the action, project and channel and includes disabled steps and
            // disabled variables, so values scoped to this action resolve when the expressions are
            // evaluated.
            var correctScope = new ScopeScenario(new ScopeSpecificationBuilder()
                                                 .Set(ScopeField.ActionId, deploymentAction.Id)
                                                 .Set(ScopeField.ProjectId, project.Id)
                                                 .Set(ScopeField.ChannelId, channel.Id)
                                                 .Set(ScopeField.TenantId, project.Id)
                                                 .Set(ScopeField.IncludeDisabledSteps, modelValue: new ScopeValue(true.ToString()))
                                                 .Set(ScopeField.IncludeDisabledVariables, modelValue: new ScopeValue(true.ToString()))
                                                 .SetUser());
            // The collection is flattened into a dictionary under that scope before evaluation,
            // with tagTesterFactory applied when flattening.
            var variables = loadedVariables.ToDictionary(correctScope, tagTesterFactory);
            var evaluatedUri = variables.Evaluate(uri, out var uriEvaluateErrorMessage);
            // Evaluation fails when it returns null or reports an error message; either one
            // throws, and the message carries the unevaluated expression for diagnosis.
            if (evaluatedUri is null || uriEvaluateErrorMessage is not null)
            {
                throw new Exception($"Unable to evaluate the Git URI variable {uri}: {uriEvaluateErrorMessage}");
            }

            // The branch is checked the same way as the URI, and both must succeed before the pair
            // is returned.
            var evaluatedBranch = variables.Evaluate(branch, out var branchEvaluateErrorMessage);
            if (evaluatedBranch is null || branchEvaluateErrorMessage is not null)
            {
                throw new Exception($"Unable to evaluate the Git branch variable {branch}: {branchEvaluateErrorMessage}");
            }

            return (evaluatedUri, evaluatedBranch);
        }

        /// <summary>
        /// The Git filter type is matched in the query, but disabled triggers are dropped in memory
        /// after every Git trigger has been loaded; the HashSet removes duplicates by
        /// ProjectTrigger equality.
        /// </summary>
        public async Task<HashSet<ProjectTrigger>> GetEnabledProjectGitTriggers(CancellationToken cancellationToken) =>
            (await projectTriggerDocumentStore.Query().FilterModelsByTriggerFilterType(TriggerFilterType.GitFilter)
                                              .ToListAsync(cancellationToken))
            .Where(t => !t.IsDisabled)
            .ToHashSet();

        /// <summary>
        /// Wraps the ref in a GitRepositoryReference typed by its concrete kind (branch, tag, named
        /// ref or commit) and pairs it with the released commit. Any other GitRef subtype throws
        /// ArgumentException, which inside LoadGitTriggerData's try turns that trigger into a
        /// Failed result.
        /// </summary>
        static GitRepositoryReference CreateGitRepositoryReference(GitRef gitRef, GitCommit gitCommit) =>
            gitRef switch
            {
                GitBranch gitBranch => new GitRepositoryReference<GitBranch>(gitBranch, gitCommit),
                GitTag gitTag => new GitRepositoryReference<GitTag>(gitTag, gitCommit),
                GitNamedRef gitNamedRef => new GitRepositoryReference<GitNamedRef>(gitNamedRef, gitCommit),
                GitCommit gitCommitFromRef => new GitRepositoryReference<GitCommit>(gitCommitFromRef, gitCommit),
                _ => throw new ArgumentException("Unknown GitRef type", nameof(gitRef))
            };
    }
}
