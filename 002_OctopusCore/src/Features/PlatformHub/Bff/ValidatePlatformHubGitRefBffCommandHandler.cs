/*
 * Checks that a git ref exists in the repository configured for Platform Hub. Handle runs the
 * process-templates license check, loads the stored git persistence settings, opens the repository
 * through the factory, tests the remote connection and then resolves the ref. A failed connection
 * or an unknown ref becomes a typed response, but missing settings throw. ConvertToGitRefResource
 * turns the resolved reference into a resource according to its concrete kind.
 */
using Octopus.Core.Features.Projects.Mapping;
using Octopus.Core.Features.ProcessTemplates;
using Octopus.Core.Git.Repositories;
using Octopus.Core.Model.Configuration.PlatformHubConnection;
using Octopus.Core.Model.Git;
using Octopus.Core.Model.Projects;
using Octopus.Core.VersionControlSystemStorage.Git.Internals;
using Octopus.Git;
using Octopus.Git.Repositories.References;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Git;
using Octopus.Core.Features.PlatformHub.Bff.MessageContracts;

namespace Octopus.Core.Features.PlatformHub.Bff
{
    public class ValidatePlatformHubGitRefBffCommandHandler : IHandleCommand<ValidatePlatformHubGitRefBffCommand, ValidatePlatformHubGitRefBffResponse>
    {
        readonly IPlatformHubConnectionConfigurationStore platformHubConnectionConfigurationDocumentStore;
        readonly IGitRepositoryFactory gitRepositoryFactory;
        readonly ProcessTemplatesLicenseChecker processTemplatesLicenseChecker;

        public ValidatePlatformHubGitRefBffCommandHandler(
            IPlatformHubConnectionConfigurationStore platformHubConnectionConfigurationDocumentStore, 
            IGitRepositoryFactory gitRepositoryFactory,
            ProcessTemplatesLicenseChecker processTemplatesLicenseChecker)
        {
            this.platformHubConnectionConfigurationDocumentStore = platformHubConnectionConfigurationDocumentStore;
            this.gitRepositoryFactory = gitRepositoryFactory;
            this.processTemplatesLicenseChecker = processTemplatesLicenseChecker;
        }
        
        public async Task<ValidatePlatformHubGitRefBffResponse> Handle(ValidatePlatformHubGitRefBffCommand command, CancellationToken cancellationToken)
        {
            // The license check runs before any settings are read or the repository is opened.
            processTemplatesLicenseChecker.CheckProcessTemplates();
            
            var gitPersistenceSettings = await platformHubConnectionConfigurationDocumentStore.GetPersistenceSettingsAsync(cancellationToken);
            // A null or empty URL counts as no repository configured. This case throws, whereas
            // connection and lookup problems below are returned as response types.
            if (string.IsNullOrEmpty(gitPersistenceSettings.Url))
            {
                throw new InvalidOperationException("No Git persistence settings configured for the Platform Hub");
            }
            
            var repository = await gitRepositoryFactory.GetOrCreate(gitPersistenceSettings, cancellationToken);
            // Every exception from the connection check, whatever its type, becomes a
            // ConnectionFailed response with the exception's message appended, so the caller gets
            // the reason without an error being thrown.
            try
            {
                await repository.EnsureCanConnectToRemote(cancellationToken);
            }
            catch (Exception ex)
            {
                return new ValidatePlatformHubGitRefBffResponse(ValidatePlatformHubGitRefBffResponseType.ConnectionFailed) { Message = "Failed to connect to git repository: " + ex.Message };
            }
            // A null pointer means the ref could not be resolved; the ref text goes into the
            // GitRefNotFound message exactly as supplied.
            var pointer = await repository.ResolveGitRefOrNull(command.GitRef.Value, cancellationToken);
            return pointer == null ? new ValidatePlatformHubGitRefBffResponse(ValidatePlatformHubGitRefBffResponseType.GitRefNotFound) { Message = "The git ref \"" + command.GitRef.Value + "\" does not exist" } : new ValidatePlatformHubGitRefBffResponse(ValidatePlatformHubGitRefBffResponseType.Success) { GitRef = ConvertToGitRefResource(gitPersistenceSettings, pointer.Reference) };
        }

        /// <summary>
        /// A null gitRef returns null despite the non-nullable return type. Otherwise the arms are
        /// tried from top to bottom, so the GitNamedRef arm only handles named refs that are not a
        /// GitBranch, GitTag or GitCommit.
        /// </summary>
        public ValidatedGitReferenceResource ConvertToGitRefResource(GitPersistenceSettings gitPersistenceSettings, GitRef gitRef)
        {
            if (gitRef == null)
                return null!;

            // Only branches and named refs get a protection flag, computed against the persistence
            // settings; tags and commits get none. Any other GitRef kind throws.
            ValidatedGitReferenceResource result = gitRef switch
            {
                GitBranch branch => new GitBranchResource(
                    shortName: branch.ToShortName(),
                    canonicalName: branch.ToCanonicalName(),
                    isProtected: branch.IsProtectedBranch(gitPersistenceSettings)),
                GitTag tag => new GitTagResource(
                    shortName: tag.ToShortName(),
                    canonicalName: tag.ToCanonicalName()),
                GitCommit commit => new GitCommitResource(
                    shortName: commit.ToShortName(),
                    canonicalName: commit.ToCanonicalName()),
                GitNamedRef namedRef => new GitNamedRefByNameResource(
                    shortName: namedRef.ToShortName(),
                    canonicalName: namedRef.ToCanonicalName(),
                    namedRef.IsProtectedBranch(gitPersistenceSettings)),
                _ => throw new InvalidOperationException("Unable to map response to resource")
            };

            return result;
        }
    }
}
