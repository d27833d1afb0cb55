/*
 * Records a new version of a process template by taking a snapshot of the template at a Git ref of
 * the Platform Hub repository. Handle checks the licence, allocates an id, resolves the requested
 * ref, loads the template at that ref and rejects it if it holds unsupported action types.
 * GetGitCommit reads the Platform Hub Git persistence settings to find the commit that the ref
 * points to. That commit, the ref name and the template's content are stored together as a
 * ProcessTemplateVersion, which is read back and mapped to the returned resource.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ProcessTemplates.MessageContracts;
using Octopus.Core.Features.ProcessTemplates.Mapping;
using Octopus.Core.Git.Repositories;
using Octopus.Core.Model.Configuration.PlatformHubConnection;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.ProcessTemplates;
using Octopus.Core.Model.PlatformHub;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Git;
using Octopus.Time;
using Octopus.Core.Git;

namespace Octopus.Core.Features.ProcessTemplates
{
    public class CreateProcessTemplateVersionCommandHandler : IHandleCommand<CreateProcessTemplateVersionCommand, ProcessTemplateVersionResource>
    {
        readonly IReadOnlyDocumentStore<ProcessTemplate, ProcessTemplateIdentifier> processTemplateDocumentStore;
        readonly IDocumentStore<ProcessTemplateVersion, ProcessTemplateVersionId> processTemplateVersionDocumentStore;
        readonly IPlatformHubConnectionConfigurationStore platformHubConnectionConfigurationDocumentStore;
        readonly IGitRepositoryFactory repositoryFactory;
        readonly IClock clock;
        readonly IGitRefResolver gitRefResolver;
        readonly Mapping.ICreateProcessTemplateVersionResourceFromProcessTemplateVersion processTemplateVersionResourceCreator;
        readonly ProcessTemplatesLicenseChecker processTemplatesLicenseChecker;

        public CreateProcessTemplateVersionCommandHandler(IDocumentStore<ProcessTemplateVersion, ProcessTemplateVersionId> processTemplateVersionDocumentStore, IPlatformHubConnectionConfigurationStore platformHubConnectionConfigurationDocumentStore,
            IGitRepositoryFactory repositoryFactory, IReadOnlyDocumentStore<ProcessTemplate, ProcessTemplateIdentifier> processTemplateDocumentStore, IClock clock, IGitRefResolver gitRefResolver, Mapping.ICreateProcessTemplateVersionResourceFromProcessTemplateVersion processTemplateVersionResourceCreator,
            ProcessTemplatesLicenseChecker processTemplatesLicenseChecker)
        {
            this.processTemplateVersionDocumentStore = processTemplateVersionDocumentStore;
            this.platformHubConnectionConfigurationDocumentStore = platformHubConnectionConfigurationDocumentStore;
            this.repositoryFactory = repositoryFactory;
            this.processTemplateDocumentStore = processTemplateDocumentStore;
            this.clock = clock;
            this.gitRefResolver = gitRefResolver;
            this.processTemplateVersionResourceCreator = processTemplateVersionResourceCreator;
            this.processTemplatesLicenseChecker = processTemplatesLicenseChecker;
        }
        
        public async Task<ProcessTemplateVersionResource> Handle(CreateProcessTemplateVersionCommand command, CancellationToken cancellationToken)
        {
            processTemplatesLicenseChecker.CheckProcessTemplates();
            var versionId = await processTemplateVersionDocumentStore.AllocateId(cancellationToken);
            // The connection id is a fixed value and does not come from the command; the delete
            // and get-by-slug handlers resolve refs against the same id.
            var platformHubConnectionId = "platformhubconnection".ToPlatformHubConnectionId();

            // The resolved ref is the key for the template lookup. Through gitRef.Value it also
            // becomes the named ref stored on the version and the ref passed to GetGitCommit.
            var gitRef = await gitRefResolver.Resolve(platformHubConnectionId, command.GitRef, cancellationToken);
            var processTemplate = await processTemplateDocumentStore.GetAsync(new ProcessTemplateIdentifier(gitRef, command.Slug), cancellationToken);

            // The check runs on the template as read at the resolved ref. It throws before the
            // commit lookup and before anything is added to the store.
            if (processTemplate.ContainsUnsupportedActionTypes())
                throw new DomainException("This template contains unsupported steps. Unsupported steps must be removed before creating a version.");

            // The version records the ref name and also the exact commit the ref pointed to when
            // the version was created.
            var commit = await GetGitCommit(gitRef, cancellationToken);
            var now = clock.GetUtcTime();
            // Name, slug, description, steps, parameters and icon come from the loaded template.
            // The version number and pre-release flag come from the command, and the timestamp is
            // UTC from the injected clock.
            var processTemplateVersion = ProcessTemplateVersion.Create(versionId, processTemplate.Name, processTemplate.Slug, processTemplate.Description, gitRef.Value.ToGitNamedRef(), commit, command.Version,
                processTemplate.Steps, processTemplate.Parameters, processTemplate.Icon, now, command.IsPreRelease);

            await processTemplateVersionDocumentStore.Add(processTemplateVersion, cancellationToken);

            // The resource is built from the version read back by its allocated id, not from the
            // object passed to Add.
            var addedVersion = await processTemplateVersionDocumentStore.GetAsync(versionId, cancellationToken);
            
            return processTemplateVersionResourceCreator.Create(addedVersion);
        }

        async Task<CalvaDor.MessageContracts.Git.GitCommit> GetGitCommit(CalvaDor.MessageContracts.Git.GitRef gitRef, CancellationToken cancellationToken)
        {
            var persistenceSettings = await platformHubConnectionConfigurationDocumentStore.GetPersistenceSettingsAsync(cancellationToken);

            // A null or empty Url throws InvalidOperationException before any repository is
            // created or opened.
            if (String.IsNullOrEmpty(persistenceSettings.Url))
                throw new InvalidOperationException("No Git persistence settings configured for the Platform Hub");

            var repo = await repositoryFactory.GetOrCreate(persistenceSettings, cancellationToken);
            // Only the ref's name is passed, and the resolved ref's Target is the commit returned
            // to Handle.
            var resolvedGitRef = await repo.ResolveGitRef(gitRef.Value, cancellationToken);
            return resolvedGitRef.Target;
        }
    }
}
