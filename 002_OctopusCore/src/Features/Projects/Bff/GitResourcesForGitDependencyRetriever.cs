/*
 * Finds the Git repository and credential behind one named Git dependency of a deployment or
 * runbook step, then reads references from that repository. Both public methods first call
 * ExtractAndLoadGitRepositoryAndCredential. When a runbook id is given, that method loads runbook
 * details; otherwise it loads deployment details. Either path expands process template steps,
 * loads variables and builds the template Git resources, and the method then matches one resource
 * by action name and dependency name. The caller passes delegates that fetch references through a
 * GitRepositoryReferences built from the injected factory, plus a selector that maps each
 * reference to the returned resource type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.DeploymentProcesses;
using Octopus.Core.Features.ProcessTemplates;
using Octopus.Core.Features.Projects.Bff.MessageContracts;
using Octopus.Core.Features.Projects.Channels;
using Octopus.Core.Features.Variables;
using Octopus.Core.Git.Authentication.Conversion;
using Octopus.Core.Infrastructure;
using Octopus.Core.Model.GitCredentials;
using Octopus.Core.Model.GitCredentials.PlatformHub;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;
using Octopus.Git.Credentials;
using Octopus.Git.Repositories.References;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.GitCredentials;
using Octopus.Core.Features.GitHub.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookSnapshots;
using CalvaDor.MessageContracts.Git;
using Octopus.Variables;
using Octopus.Git;

namespace Octopus.Core.Features.Projects.Bff
{
    public class GitResourcesForGitDependencyRetriever
    {
        /// <summary>
        /// A request for this dependency name is matched against template Git resources whose Name
        /// is empty; any other name is matched as given.
        /// </summary>
        private const string PrimaryGitDependencyName = "primary";
        
        private readonly IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessStore;
        private readonly IReadOnlyDocumentStore<Channel, string> channelStore;
        private readonly IReadOnlyDocumentStore<Release, ReleaseId> releaseStore;
        private readonly IReadOnlyDocumentStore<RunbookSnapshot, string> runbookSnapshotDocumentStore;
        private readonly IReadOnlyDocumentStore<Runbook, RunbookIdentifier> runbookDocumentStore;
        private readonly IReadOnlyDocumentStore<RunbookProcess, RunbookProcessIdentifier> runbookProcessDocumentStore;
        private readonly IVariableLoader variableLoader;
        private readonly IOctopusPrincipalInternal octopusPrincipal;
        private readonly TemplateGitResourceCreator gitResourceCreator;
        private readonly IGitRepositoryCredentialConverter credentialConverter;
        /// <summary>
        /// Called once per request with the resolved repository Uri, so each lookup gets a
        /// retriever bound to that repository.
        /// </summary>
        private readonly Func<Uri, IGitReferenceRetriever> referenceRetrieverFactory;
        private readonly IProcessTemplateStepExpander processTemplateStepExpander;

        public GitResourcesForGitDependencyRetriever(
            IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessStore,
            IReadOnlyDocumentStore<Channel, string> channelStore,
            IReadOnlyDocumentStore<Release, ReleaseId> releaseStore,
            IReadOnlyDocumentStore<RunbookSnapshot, string> runbookSnapshotDocumentStore,
            IReadOnlyDocumentStore<Runbook, RunbookIdentifier> runbookDocumentStore,
            IReadOnlyDocumentStore<RunbookProcess, RunbookProcessIdentifier> runbookProcessDocumentStore,
            IVariableLoader variableLoader,
            IOctopusPrincipalInternal octopusPrincipal,
            TemplateGitResourceCreator gitResourceCreator,
            IGitRepositoryCredentialConverter credentialConverter,
            Func<Uri, IGitReferenceRetriever> referenceRetrieverFactory,
            IProcessTemplateStepExpander processTemplateStepExpander)
        {
            this.deploymentProcessStore = deploymentProcessStore;
            this.channelStore = channelStore;
            this.releaseStore = releaseStore;
            this.runbookSnapshotDocumentStore = runbookSnapshotDocumentStore;
            this.runbookDocumentStore = runbookDocumentStore;
            this.runbookProcessDocumentStore = runbookProcessDocumentStore;
            this.variableLoader = variableLoader;
            this.octopusPrincipal = octopusPrincipal;
            this.gitResourceCreator = gitResourceCreator;
            this.credentialConverter = credentialConverter;
            this.referenceRetrieverFactory = referenceRetrieverFactory;
            this.processTemplateStepExpander = processTemplateStepExpander;
        }

        /// <summary>
        /// Lists references for the step's Git dependency: the delegate fetches every reference,
        /// then the name filter and paging run in memory on the whole array.
        /// </summary>
        public async Task<ResourceCollection<TGitResource>> GetGitResources<TGitRef, TGitResource>(
            ProjectReference projectReference,
            IGetGitResourcesForGitDependencyRequest request,
            Func<GitRepositoryReferences, IRepositoryGitCredential, CancellationToken, Task<IEnumerable<GitRepositoryReference<TGitRef>>>> gitResourceRetriever,
            Func<TGitRef, TGitResource> gitResourceSelector,
            CancellationToken cancellationToken) where TGitRef : GitRef
        {
            var (
                gitRepoUri,
                credential
            ) = await this.ExtractAndLoadGitRepositoryAndCredential(
                projectReference: projectReference,
                actionName: request.ActionName,
                gitDependencyName: request.GitDependencyName,
                channelId: request.ChannelId,
                releaseId: request.ReleaseId,
                runbookId: request.RunbookId,
                runbookSnapshotId: request.RunbookSnapshotId,
                cancellationToken: cancellationToken
            );

            // When the request gives no paging values, the first 30 references are returned; for
            // example, skip 30 with take 30 yields matches 31 to 60.
            var (skip, take) = request.GetPaginationValues(defaultSkip: 0, defaultTake: 30);

            var gitRepositoryReferences = new GitRepositoryReferences(referenceRetrieverFactory(gitRepoUri));

            // Only the Reference of each result is kept, and it is materialised into an array so
            // that the filter and the count below enumerate the delegate's result just once.
            var references = (await gitResourceRetriever(gitRepositoryReferences, credential, cancellationToken))
                .Select(b => b.Reference)
                .ToArray();

            // The search is a case-insensitive substring match on each reference's short name; an
            // empty or null search term leaves the list untouched.
            var filteredReferences = !string.IsNullOrEmpty(request.SearchByName)
                ? references
                    .Where(x => x!.ToShortName().Contains(request.SearchByName, StringComparison.InvariantCultureIgnoreCase))
                    .ToArray()
                : references;

            // The total is taken after filtering but before paging, so it reports how many
            // references match the search, not how many fit on this page.
            var totalCount = filteredReferences.Length;

            var paginatedReferences = filteredReferences
                .Skip(skip)
                .Take(take)
                .Select(gitResourceSelector);
            
            // take is passed as the page size together with the filtered total, so a client can
            // work out how many pages exist.
            return paginatedReferences.ToPaginatedCollectionWithEmptyLinks(take, totalCount);
        }

        /// <summary>
        /// Looks up one reference in the step's Git dependency; it resolves the repository and
        /// credential the same way as GetGitResources, but skips paging and search.
        /// </summary>
        public async Task<TGitResource?> GetGitResource<TGitRef, TGitResource>(
            ProjectReference projectReference,
            IGetBranchByNameForGitDependencyRequest request,
            GitRef gitRef,
            Func<GitRepositoryReferences, GitRef, IRepositoryGitCredential, CancellationToken, Task<GitRepositoryReference<TGitRef>?>> gitResourceRetriever,
            Func<TGitRef, TGitResource> gitResourceSelector,
            CancellationToken cancellationToken
        ) where TGitRef : GitRef where TGitResource : class
        {
            var (
                gitRepoUri,
                credential
            ) = await this.ExtractAndLoadGitRepositoryAndCredential(
                projectReference: projectReference,
                actionName: request.ActionName,
                gitDependencyName: request.GitDependencyName,
                channelId: request.ChannelId,
                releaseId: request.ReleaseId,
                runbookId: request.RunbookId,
                runbookSnapshotId: request.RunbookSnapshotId,
                cancellationToken: cancellationToken);

            var gitRepositoryReferences = new GitRepositoryReferences(referenceRetrieverFactory(gitRepoUri));

            // The delegate may return null for a ref it cannot find, and that null is passed
            // through as the method's result instead of calling the selector.
            var reference = (await gitResourceRetriever(gitRepositoryReferences, gitRef, credential, cancellationToken))?.Reference;

            return reference != null
                ? gitResourceSelector(reference)
                : null;
        }
        
        /// <summary>
        /// Gathers the deployment process and the template Git resources for a release, using the
        /// given channel and release when they are supplied.
        /// </summary>
        private async Task<(IProcess, List<ReleaseTemplateGitResource>)> LoadDeploymentDetails(
            ProjectReference projectReference,
            ChannelId? channelId,
            ReleaseId? releaseId,
            CancellationToken cancellationToken)
        {
            var process = await deploymentProcessStore.GetAsync(projectReference.DeploymentProcessId, cancellationToken);
            
            // Expansion runs before variables are loaded and actions are read, so actions that
            // come from process template steps also yield Git resources.
            process = await processTemplateStepExpander.Expand(process, cancellationToken);
            // Holds the latest release of each channel in the project; the entry for the chosen
            // channel is picked out further down.
            var latestReleasesByChannel = await ReleaseQueryGenerator.GetLatestByProjectChannelQuery(releaseStore.ApplyChecksToResultsOnly(), projectReference.Id.Value)
                .ToListAsync(cancellationToken);

            var channels = await channelStore.GetForProjectAsync(projectReference.Id, cancellationToken);
            // An explicit channel id is loaded directly; otherwise a default is chosen from the
            // project's channels, which are queried in both cases.
            var channel = channelId != null
                ? await channelStore.GetAsync(channelId.Value, cancellationToken)
                : channels.FindAGoodDefault();
            // The release is optional and is passed to the variable loader as null when no id is
            // given.
            var release = releaseId == null ? null : await this.releaseStore.GetAsync(releaseId, cancellationToken);

            var variables = await this.variableLoader.Load(
                projectReference,
                channel,
                process,
                this.octopusPrincipal,
                release,
                cancellationToken);

            // SingleOrDefault gives null when the chosen channel has no release yet, and it throws
            // if the list holds more than one entry for that channel.
            var latestRelease = latestReleasesByChannel.SingleOrDefault(x => x.ChannelId == channel.Id.ToChannelId());

            var templateGitResources = gitResourceCreator.CreateTemplateGitResourcesForRelease(
                process.GetAllResolvedEnabledActions().ToArray(), // prevent multiple enumeration
                variables,
                latestRelease,
                projectReference.Project,
                channel);

            return (process, templateGitResources);
        }

        /// <summary>
        /// Gathers the runbook process and its template Git resources, optionally pinned to a
        /// runbook snapshot.
        /// </summary>
        private async Task<(IProcess, List<ReleaseTemplateGitResource>)> LoadRunbookDetails(
            ProjectReference projectReference,
            RunbookId runbookId,
            RunbookSnapshotId? runbookSnapshotId,
            CancellationToken cancellationToken)
        {
            var runbook = await runbookDocumentStore.GetAsync(projectReference.RunbookId(runbookId.Value), cancellationToken);

            // Without a snapshot id there is no snapshot, and the process id and variables come
            // from the runbook itself.
            var runbookSnapshot = runbookSnapshotId is not null
                ? await runbookSnapshotDocumentStore.GetAsync(runbookSnapshotId.Value, cancellationToken)
                : null;

            // Only a database project reference whose snapshot carries a frozen process id uses
            // that frozen process; every other case, including a snapshot without one, uses the
            // runbook's current process id.
            var runbookProcessId = (projectReference, runbookSnapshot) switch
            {
                (DatabaseProjectReference, { FrozenRunbookProcessId: not null } snapshot) => snapshot.FrozenRunbookProcessId,
                _ => projectReference.RunbookProcessId(runbook.RunbookProcessId)
            };

            var process = await runbookProcessDocumentStore.GetAsync(runbookProcessId, cancellationToken);
            // As on the deployment path, template steps are expanded before variables load, so
            // their actions count toward the Git resources.
            process = await processTemplateStepExpander.Expand(process, cancellationToken);

            var variables = await variableLoader.LoadForRunbookSnapshot(
                projectReference,
                runbook,
                process,
                octopusPrincipal,
                runbookSnapshot,
                cancellationToken);

            var templateGitResources = gitResourceCreator.CreateTemplateGitResourcesForRunbookSnapshot(
                process.GetAllResolvedEnabledActions(),
                variables,
                projectReference.Project);

            return (process, templateGitResources);
        }

        private async Task<(Uri gitRepoUri, IRepositoryGitCredential credential)> ExtractAndLoadGitRepositoryAndCredential(
            ProjectReference projectReference,
            string actionName,
            string? gitDependencyName,
            ChannelId? channelId,
            ReleaseId? releaseId,
            RunbookId? runbookId,
            RunbookSnapshotId? runbookSnapshotId,
            CancellationToken cancellationToken)
        {
            // The incoming dependency name is translated into the manifest name used by the
            // template Git resources before matching.
            var gitManifestName = gitDependencyName == PrimaryGitDependencyName ? string.Empty : gitDependencyName;

            // A runbook id selects the runbook path and ignores channel and release; without one,
            // the deployment path is used and the snapshot id is ignored.
            var (process, templateGitResources) = runbookId switch
            {
                not null => await LoadRunbookDetails(projectReference, runbookId, runbookSnapshotId, cancellationToken),
                _ => await LoadDeploymentDetails(projectReference, channelId, releaseId, cancellationToken)
            };

            // When several resources share the same action name and manifest name, the first one
            // returned by the creator is used.
            var gitResource = templateGitResources.FirstOrDefault(r => r.ActionName == actionName && r.Name == gitManifestName);
            var gitRepoUri = new Uri(gitResource?.RepositoryUri!);
            // Single requires exactly one enabled action with this name in the expanded process,
            // so a missing action or a duplicated name throws here.
            var action = process.GetAllResolvedEnabledActions().Where(a => a.Name == actionName).Single();
            // Whether the action came from a process template step decides which kind of reference
            // credential is built from the stored credential id.
            var credential = ConvertGitCredential(gitResource!, action.IsFromAnyProcessTemplateStep());
            return (gitRepoUri, credential);
        }

        /// <summary>
        /// Builds an access credential from the Git resource: a credential id comes first, then a
        /// GitHub connection id, and anonymous access is used when neither is set.
        /// </summary>
        private IRepositoryGitCredential ConvertGitCredential(ReleaseTemplateGitResource gitResource, bool isFromProcessTemplate = false)
        {
            GitRepositoryAccessCredential gitCredential = new AnonymousGitRepositoryAccessCredential();

            if (gitResource?.GitCredentialId != null)
            {
                var gitCredentialId = gitResource.GitCredentialId.ToGitCredentialId();
                
                // A credential id is wrapped as a platform hub reference for process template
                // actions and as a plain reference for all other actions.
                gitCredential = isFromProcessTemplate switch
                {
                    true => new PlatformHubReferenceGitRepositoryAccessCredential(gitCredentialId),
                    _ => new ReferenceGitRepositoryAccessCredential(gitCredentialId),
                };
            }
            else if (gitResource?.GitHubConnectionId != null)
            {
                gitCredential = new GitHubAppConnectionGitRepositoryAccessCredential(gitResource.GitHubConnectionId.ToGitHubAppConnectionId());
            }

            // The converter turns the chosen access credential into the IRepositoryGitCredential
            // that the reference retriever delegates receive.
            return credentialConverter.Convert(gitCredential);
        }
    }
}
