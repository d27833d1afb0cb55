/*
 * Fills a release or runbook snapshot with the exact Git reference and commit that each enabled
 * step's external Git repository dependency will use. The two public entry points build a variable
 * scope for each action and hand off to CheckAndApplyToSnapshot. That method first batches
 * credential and GitHub App connection lookups, then evaluates each dependency's variables and
 * groups identical targets. It resolves each group against its repository, checks that the commit
 * is reachable from the reference, and only then replaces the snapshot's selected Git resource
 * references.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Nito.AsyncEx;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.Extensibility.HostServices.Model;
using Octopus.Core.Features.Tags;
using Octopus.Core.Git.Repositories;
using Octopus.Core.Model.Git;
using Octopus.Core.Model.GitCredentials;
using Octopus.Core.Model.GitCredentials.PlatformHub;
using Octopus.Core.Model.GitCredentials.Spaces;
using Octopus.Core.Model.GitHub.Spaces;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.VersionControlSystemStorage;
using Octopus.Git;
using CalvaDor.MessageContracts.Features.GitCredentials;
using Octopus.Core.Features.GitHub.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Git;
using Octopus.TinyTypes;
using Octopus.Variables;
using Serilog;

namespace Octopus.Core.Features.Projects.Releases
{
    /// <summary>
    /// Before a release can be created for a Project, all the Git references/commits for the Git Resource Dependencies must be explicitly set.
    /// </summary>
    public class GitResourceReferencesMustBeSpecifiedRule
    {
        /// <summary>
        /// Used only to log when commit details cannot be read from a repository, and for verbose
        /// tracing of tip lookups.
        /// </summary>
        readonly ILogger logger;
        readonly IGitRepositoryFactory gitRepositoryFactory;
        /// <summary>
        /// Space-level Git credential documents, queried for dependencies on actions that do not
        /// come from a process template step.
        /// </summary>
        readonly IReadOnlyDocumentStore<SpaceGitCredential, string> gitCredentialDocumentStore;
        /// <summary>
        /// Platform Hub Git credential documents, queried for dependencies on actions that come
        /// from a process template step.
        /// </summary>
        readonly IReadOnlyDocumentStore<PlatformHubGitCredential, string> platformHubGitCredentialDocumentStore;
        readonly IReadOnlyDocumentStore<SpaceGitHubAppConnection, GitHubAppConnectionId> gitHubAppConnectionDocumentStore;
        readonly GitCommitMustBeReachableFromGitReference gitCommitMustBeReachableFromGitReference;
        readonly TagTesterFactory tagTesterFactory;

        public GitResourceReferencesMustBeSpecifiedRule(
            IGitRepositoryFactory gitRepositoryFactory,
            IReadOnlyDocumentStore<SpaceGitCredential, string> gitCredentialDocumentStore,
            IReadOnlyDocumentStore<PlatformHubGitCredential, string> platformHubGitCredentialDocumentStore,
            IReadOnlyDocumentStore<SpaceGitHubAppConnection, GitHubAppConnectionId> gitHubAppConnectionDocumentStore,
            GitCommitMustBeReachableFromGitReference gitCommitMustBeReachableFromGitReference,
            TagTesterFactory tagTesterFactory,
            ILogger logger)
        {
            this.logger = logger;
            this.platformHubGitCredentialDocumentStore = platformHubGitCredentialDocumentStore;
            this.gitRepositoryFactory = gitRepositoryFactory;
            this.gitCredentialDocumentStore = gitCredentialDocumentStore;
            this.gitHubAppConnectionDocumentStore = gitHubAppConnectionDocumentStore;
            this.gitCommitMustBeReachableFromGitReference = gitCommitMustBeReachableFromGitReference;
            this.tagTesterFactory = tagTesterFactory;
        }

        /// <summary>
        /// Release variant: variables are scoped to the action, project owner, user, channel and
        /// project, and only actions that apply to the given channel are considered.
        /// </summary>
        public async Task CheckAndApplyToRelease(Project project,
            DeploymentProcess deploymentProcess,
            Release release,
            Channel? channel,
            IEnumerable<SelectedGitResource> providedGitResources,
            VariableCollection variables,
            CancellationToken cancellationToken)
        {
            await CheckAndApplyToSnapshot(project, deploymentProcess, release, channel, providedGitResources, variables,
                action => new ScopeScenario(SharedScopes(action, project).Set(ScopeField.Channel, channel!.Id).Set(ScopeField.Project, project.Id)), cancellationToken);
        }

        /// <summary>
        /// Runbook variant: no channel is passed, so every enabled action with a Git dependency is
        /// kept, and variables are scoped without a channel.
        /// </summary>
        public async Task CheckAndApplyToRunbookSnapshot(Project project,
            RunbookProcess runbookProcess,
            RunbookSnapshot snapshot,
            IEnumerable<SelectedGitResource> providedGitResources,
            VariableCollection variables,
            CancellationToken cancellationToken)
        {
            await CheckAndApplyToSnapshot(project, runbookProcess, snapshot, null, providedGitResources, variables,
                action => new ScopeScenario(SharedScopes(action, project).Set(ScopeField.Project, project.Id)), cancellationToken);
        }

        /// <summary>
        /// Shared path for both snapshot kinds; buildScope supplies the variable scope for an
        /// action so repository URIs, default branches and names can contain variable expressions.
        /// </summary>
        public async Task CheckAndApplyToSnapshot(Project project,
            IProcess process,
            ISnapshot snapshot,
            Channel? channel,
            IEnumerable<SelectedGitResource> providedGitResources,
            VariableCollection variables,
            Func<DeploymentAction, ScopeScenario> buildScope,
            CancellationToken cancellationToken)
        {
            // A null channel skips the channel filter entirely; otherwise channel applicability is
            // tested with a read-only view of the same variables used later for evaluation.
            var actions = process.GetEnabledActionsWithExternalGitRepositoryDependency().Where(ag => channel == null || ag.AppliesToChannel(channel, new ReadOnlyVariableCollection(variables), tagTesterFactory)).ToArray();
            // With no qualifying actions the method returns before touching the snapshot, so any
            // references it already held are left as they were.
            if (!actions.Any())
            {
                return;
            }

            // Both lookups are built once for all actions, so each distinct credential or
            // connection id is read from its store a single time rather than per dependency.
            var credentialsLookup = await CreateCredentialsLookup(actions, cancellationToken);
            var gitHubAppConnectionLookup = await CreateGitHubConnectionLookup(actions, cancellationToken);

            // Each (action, dependency) pair is grouped by its evaluated target, so pairs pointing
            // at the same repository, ref, commit, default branch, name and credential are
            // resolved once. For example, two steps whose dependencies evaluate to the same URI
            // and name with nothing provided share one tip lookup and receive the same resolved
            // reference.
            var actionGitRefTargets = actions
                .SelectMany(action => action.GitDependencies.Select(gitDependency => (action, gitDependency)))
                .GroupBy(actionAndGitDependency =>
                {
                    var (action, gitDependency) = actionAndGitDependency;
                    // Provided selections are matched on the dependency's raw, unevaluated name,
                    // while the grouping key below uses the evaluated name.
                    var (gitRef, gitCommit) = GetGitRefAndCommit(action, gitDependency.Name, providedGitResources);

                    // A fresh variable dictionary is built for every pair because the scope
                    // depends on the action.
                    var resources = variables.ToDictionary(buildScope(action), tagTesterFactory);
                    return (gitRef, gitCommit, DefaultBranch: resources.Evaluate(gitDependency.DefaultBranch), RepositoryUri: resources.Evaluate(gitDependency.RepositoryUri), GitResourceReferenceName: resources.Evaluate(gitDependency.Name), gitDependency.GitCredentialId, gitDependency.GitHubConnectionId);
                });

            // Groups are resolved concurrently; if any resolution or reachability check throws,
            // Task.WhenAll rethrows before the snapshot is changed.
            var resolvedReferences = await Task.WhenAll(actionGitRefTargets.Select(async gitTargetGrouping =>
            {
                var gitRefTarget = gitTargetGrouping.Key;

                // Dependencies with neither a credential id nor a GitHub connection id access the
                // repository anonymously.
                GitRepositoryAccessCredential credential = new AnonymousGitRepositoryAccessCredential();

                // A Git credential id takes precedence when a dependency carries both kinds of id.
                if (gitRefTarget.GitCredentialId != null)
                {
                    credential = credentialsLookup[gitRefTarget.GitCredentialId];
                }
                else if (gitRefTarget.GitHubConnectionId != null)
                {
                    credential = gitHubAppConnectionLookup[gitRefTarget.GitHubConnectionId];
                }

                // The evaluated default branch is only used when no ref and no commit were
                // provided for this dependency.
                var resolvedGitRef = await ResolveGitReference(credential, gitRefTarget.RepositoryUri, gitRefTarget.gitRef, gitRefTarget.gitCommit, gitRefTarget.DefaultBranch.ToGitBranch(), cancellationToken);

                // Runs after resolution so the check sees the final commit and ref, including a
                // tip that was just looked up.
                await CheckGitCommitIsReachableFromReference(project, credential, gitRefTarget.RepositoryUri, resolvedGitRef, cancellationToken);

                // Every pair in the group gets the same resolved reference, but keeps its own
                // action name and the dependency's raw repository URI and name.
                return gitTargetGrouping.Select(actionAndGitDependency =>
                    new GitResourceStepReference(actionAndGitDependency.action.Name, resolvedGitRef, actionAndGitDependency.gitDependency.RepositoryUri, actionAndGitDependency.gitDependency.Name)
                );
            }));

            // Clearing first makes the snapshot hold exactly the references resolved in this call.
            snapshot.SelectedGitResourceReferences.Clear();
            snapshot.SelectedGitResourceReferences.AddRange(resolvedReferences.SelectMany(x => x)); // Flatten the inner sequences into a single list of step references
        }

        /// <summary>
        /// Collects credential ids from all dependencies, split by whether the owning action comes
        /// from a process template step, and fetches each set from its own store.
        /// </summary>
        async Task<Dictionary<GitCredentialId, GitRepositoryAccessCredential>> CreateCredentialsLookup(IEnumerable<DeploymentAction> actionsWithGitRepositoryDetails, CancellationToken cancellationToken)
        {
            // Dependencies without a credential id are dropped here; they use a GitHub connection
            // or anonymous access instead.
            var credentialsAndExecutionMethodsFromActions = actionsWithGitRepositoryDetails.SelectMany(a =>
                    a.GitDependencies.Select(gd => (
                        Id: gd.GitCredentialId,
                        IsPlatformHub: a.IsFromAnyProcessTemplateStep()
                    )))
                .Where(x => x.Id is not null)
                .Select(x => (
                    Id: x.Id!,
                    x.IsPlatformHub))
                .ToList();


            // We then split them up by a) whether they are platform hub or not,
            // and b) we only grab unique id+isPlatformHub tuples so we're not querying the same credential information multiple times.
            var platformHubCredentialIds = credentialsAndExecutionMethodsFromActions
                .Where(x => x.IsPlatformHub)
                .Select(x => x.Id.Value)
                .Distinct()
                .ToArray();

            // The same id can appear in both lists if it is used by template and non-template
            // steps, since the split is on the (id, flag) pair.
            var genericCredentialIds = credentialsAndExecutionMethodsFromActions
                .Where(x => !x.IsPlatformHub)
                .Select(x => x.Id.Value)
                .Distinct()
                .ToArray();

            // We then query the appropriate document stores depending on whether they're platform hub or not.
            var genericCredentials = await FetchGenericCredentialsLookup(genericCredentialIds, cancellationToken);

            var platformHubCredentials = await FetchPlatformHubCredentialsLookup(platformHubCredentialIds, cancellationToken);

            // The two partial lookups are merged into one map keyed by credential id.
            return genericCredentials.Concat(platformHubCredentials)
                .ToDictionary(
                    p => p.Key,
                    p => p.Value);
        }

        /// <summary>
        /// Produces reference credentials that carry only the stored document's id, one per
        /// document the store returns.
        /// </summary>
        async Task<Dictionary<GitCredentialId, GitRepositoryAccessCredential>> FetchGenericCredentialsLookup(string[] credentialIds, CancellationToken cancellationToken)
        {
            var credentials = await gitCredentialDocumentStore.AsSystemRunner().GetManyAsync(credentialIds, cancellationToken);

            return credentials.ToDictionary(
                storeCredential => storeCredential.Id.ToGitCredentialId(),
                storeCredential => (GitRepositoryAccessCredential)new ReferenceGitRepositoryAccessCredential(storeCredential.Id.ToGitCredentialId()));
        }

        /// <summary>
        /// Same shape as the space lookup, but wraps each id as a Platform Hub reference
        /// credential.
        /// </summary>
        async Task<Dictionary<GitCredentialId, GitRepositoryAccessCredential>> FetchPlatformHubCredentialsLookup(string[] credentialIds, CancellationToken cancellationToken)
        {
            var credentials = await platformHubGitCredentialDocumentStore.AsSystemRunner().GetManyAsync(credentialIds, cancellationToken);

            return credentials.ToDictionary(
                storeCredential => storeCredential.Id.ToGitCredentialId(),
                storeCredential => (GitRepositoryAccessCredential)new PlatformHubReferenceGitRepositoryAccessCredential(storeCredential.Id.ToGitCredentialId()));
        }

        /// <summary>
        /// Gathers the distinct non-null GitHub App connection ids across all dependencies and
        /// fetches them in a single store call.
        /// </summary>
        async Task<Dictionary<GitHubAppConnectionId, GitRepositoryAccessCredential>> CreateGitHubConnectionLookup(IEnumerable<DeploymentAction> actionsWithGitRepositoryDetails, CancellationToken cancellationToken)
        {
            var connectionsFromActions = actionsWithGitRepositoryDetails.SelectMany(a =>
                    a.GitDependencies.Select(gd => gd.GitHubConnectionId))
                .WhereNotNull()
                .Distinct()
                .ToArray();

            var connectionLookup = await FetchGitHubConnectionLookup(connectionsFromActions, cancellationToken);

            return connectionLookup;
        }

        /// <summary>
        /// Maps each returned connection document to a credential that refers to it by id.
        /// </summary>
        async Task<Dictionary<GitHubAppConnectionId, GitRepositoryAccessCredential>> FetchGitHubConnectionLookup(GitHubAppConnectionId[] credentialIds, CancellationToken cancellationToken)
        {
            var credentials = await gitHubAppConnectionDocumentStore.AsSystemRunner().GetManyAsync(credentialIds, cancellationToken);

            return credentials.ToDictionary(
                storeConnection => storeConnection.Id,
                storeConnection => (GitRepositoryAccessCredential)new GitHubAppConnectionGitRepositoryAccessCredential(storeConnection.Id));
        }

        /// <summary>
        /// Takes the first provided selection whose action name and reference name both match; when
        /// none match, both ref and commit come back null.
        /// </summary>
        static (string? GitRef, string? GitCommit) GetGitRefAndCommit(DeploymentAction action, string gitResourceReferenceName, IEnumerable<SelectedGitResource> providedGitResources)
        {
            var reference = providedGitResources.FirstOrDefault(r => r.ActionName == action.Name && r.GitResourceReferenceName == gitResourceReferenceName)?.GitReferenceResource;
            return (reference?.GitRef, reference?.GitCommit);
        }

        /// <summary>
        /// Chooses the reference in priority order: a provided ref (with the provided commit, or
        /// its tip), then a provided commit alone, then the tip of the default branch.
        /// </summary>
        async Task<GitReference> ResolveGitReference(GitRepositoryAccessCredential credentials, string repositoryUri, string? gitRef, string? gitCommit, GitBranch defaultBranch, CancellationToken cancellationToken)
        {
            try
            {
                var gitRepositoryAccessSettings = new GitRepositoryAccessSettings(repositoryUri, credentials);
                var gitRepository = await gitRepositoryFactory.GetOrCreate(gitRepositoryAccessSettings, cancellationToken);

                // A provided ref must exist in the repository; its resolved form supplies the
                // canonical name stored in the result.
                if (gitRef != null)
                {
                    var resolvedGitRef = await gitRepository.ResolveGitRefOrNull(gitRef, cancellationToken);
                    if (resolvedGitRef == null)
                    {
                        throw new GitRefNotFoundException(gitRef);
                    }

                    // When both are provided the commit is trusted as given here; whether it
                    // belongs to the ref is checked later by the reachability rule.
                    if (gitCommit != null)
                    {
                        logger.Verbose("Git reference and commit provided, no need to find tip.");
                        return new GitReference(resolvedGitRef.Reference.ToCanonicalName(), gitCommit);
                    }

                    return await TipOfRef(gitRepository, resolvedGitRef.Reference, cancellationToken);
                }

                // A commit without a ref is recorded as both the ref and the commit, giving a
                // GitReference of (commit, commit).
                if (gitCommit != null)
                {
                    logger.Verbose("Git commit provided, no need to find tip.");
                    return new GitReference(gitCommit, gitCommit);
                }

                // No selection at all falls back to the current tip of the evaluated default
                // branch.
                return await TipOfRef(gitRepository, defaultBranch, cancellationToken);
            }
            catch (GitException)
            {
                // GitException instances pass through unchanged so their own messages reach the
                // caller.
                throw;
            }
            catch (Exception e)
            {
                // Any other failure is logged and rethrown as a GitException naming the URI and
                // default branch, with the underlying message appended.
                logger.Information(e, "Unable to retrieve commit details from the provided Git repository at '{GitRepositoryUri}', for branch '{DefaultBranch}'.", repositoryUri, defaultBranch.ToShortName());
                throw new GitException(
                    $"Unable to retrieve commit details from the provided Git repository at '{repositoryUri}', for branch '{defaultBranch.ToShortName()}'.  Ensure that the Uri and credentials are correct, and try again. Underlying error: {e.Message}"
                );
            }
        }

        /// <summary>
        /// Gets the repository for the same URI and credential used during resolution and delegates
        /// the reachability rule to the injected checker.
        /// </summary>
        async Task CheckGitCommitIsReachableFromReference(Project project, GitRepositoryAccessCredential credentials, string repositoryUri, GitReference gitReference, CancellationToken cancellationToken)
        {
            var gitRepositoryAccessSettings = new GitRepositoryAccessSettings(repositoryUri, credentials);
            var gitRepository = await gitRepositoryFactory.GetOrCreate(gitRepositoryAccessSettings, cancellationToken);
            await gitCommitMustBeReachableFromGitReference.Check(project, gitRepository, gitReference.GitCommit.ToGitCommit(), gitReference.GitRef.ToGitRef(), cancellationToken);
        }

        /// <summary>
        /// Turns a ref into a concrete (canonical ref name, commit) pair.
        /// </summary>
        async Task<GitReference> TipOfRef(IGitRepository gitRepository, GitRef gitRef, CancellationToken cancellationToken)
        {
            // A ref that is already a commit needs no repository lookup; its own value is the
            // commit.
            if (gitRef is GitCommit commit)
            {
                return new GitReference(gitRef.ToCanonicalName(), commit.Value);
            }

            logger.Verbose("Getting tip of Git reference.");

            // A tip result with no value means the ref has no commits, which is reported as a
            // GitException.
            var tipCommit = (await gitRepository.GetTipOfRef(gitRef, cancellationToken)).Value ??
                            throw new GitException($"No commits found for the GitRef '{gitRef}'");

            return new GitReference(gitRef.ToCanonicalName(), tipCommit);
        }

        /// <summary>
        /// Builds the scope parts common to releases and runbooks: the action, the project as
        /// process owner, and the user scope.
        /// </summary>
        static ScopeSpecificationBuilder SharedScopes(DeploymentAction action, Project project)
        {
            var scopes = new ScopeSpecificationBuilder();
            scopes.Add(ScopeField.Action, action.Id);
            scopes.Add(ScopeField.ProcessOwner, project.Id);
            return scopes.SetUser();
        }
    }
}
