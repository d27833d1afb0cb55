/*
 * Creates a Git branch in the repository named by the platform hub connection configuration and
 * returns it as a branch resource. The license check runs first. The configuration is then loaded,
 * and the caller must be allowed to update it. A repository is opened and a branch created only
 * after both checks pass. The configuration's persistence settings do two jobs: they locate the
 * repository, and they decide whether the new branch counts as protected.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ProcessTemplates;
using Octopus.Core.Features.PlatformHub.MessageContracts;
using Octopus.Core.Git.Repositories;
using Octopus.Core.Model.Configuration.PlatformHubConnection;
using Octopus.Core.Security.Permissions;
using Octopus.Git;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Git;
using Octopus.Core.VersionControlSystemStorage.Git.Internals;

namespace Octopus.Core.Features.PlatformHub;

public class CreatePlatformHubBranchCommandHandler(
    IPlatformHubConnectionConfigurationStore platformHubConnectionConfigurationDocumentStore,
    IGitRepositoryFactory repositoryFactory,
    IAccessChecker<PlatformHubConnectionConfiguration> accessChecker,
    ProcessTemplatesLicenseChecker processTemplatesLicenseChecker)
    : IHandleCommand<CreatePlatformHubBranchCommand, GitBranchResource>
{
    public async Task<GitBranchResource> Handle(CreatePlatformHubBranchCommand command, CancellationToken cancellationToken)
    {
        processTemplatesLicenseChecker.CheckProcessTemplates();

        var platformHubConnectionConfiguration = await platformHubConnectionConfigurationDocumentStore.GetConfigurationAsync(cancellationToken);
        accessChecker.AssertCanUpdate(platformHubConnectionConfiguration);

        var persistenceSettings = platformHubConnectionConfiguration.PersistenceSettings;
        var repository = await repositoryFactory.GetOrCreate(persistenceSettings, cancellationToken);

        // The new branch starts from whatever ref the command names as its base, and the
        // repository call resolves that ref.
        var newBranch = await repository.CreateBranch(command.NewBranchName, command.BaseGitRef, cancellationToken);

        // Protection is judged against the same persistence settings that opened the repository,
        // so the flag matches that repository's configuration.
        return new GitBranchResource(newBranch.ToShortName(), newBranch.ToCanonicalName(), newBranch.IsProtectedBranch(persistenceSettings));
    }
}
