/*
 * Creates a Platform Hub Git credential. Handle checks the process-templates licence, allocates a
 * new Git credential ID, builds the model through Create, stores it and returns the ID. Create is
 * internal and static, so it can be used without a store or an allocator. It rejects a command
 * whose password is not a new, non-empty value before any model is built.
 */
using FluentValidation.Results;
using Octopus.Core.Features.GitCredentials.PlatformHub.MessageContracts;
using Octopus.Core.Features.ProcessTemplates;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.GitCredentials;
using Octopus.Core.Model.GitCredentials.PlatformHub;
using Octopus.Core.Persistence;
using Octopus.Data.Model;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.GitCredentials;

namespace Octopus.Core.Features.GitCredentials.PlatformHub;

public class CreatePlatformHubGitCredentialCommandHandler : IHandleCommand<CreatePlatformHubGitCredentialCommand, CreatePlatformHubGitCredentialResponse>
{
    readonly IDocumentStore<PlatformHubGitCredential, string> platformHubGitCredentialDocumentStore;
    readonly IIdAllocator idAllocator;
    readonly ProcessTemplatesLicenseChecker processTemplatesLicenseChecker;

    public CreatePlatformHubGitCredentialCommandHandler(
        IDocumentStore<PlatformHubGitCredential, string> platformHubGitCredentialDocumentStore,
        IIdAllocator idAllocator,
        ProcessTemplatesLicenseChecker processTemplatesLicenseChecker)
    {
        this.platformHubGitCredentialDocumentStore = platformHubGitCredentialDocumentStore;
        this.idAllocator = idAllocator;
        this.processTemplatesLicenseChecker = processTemplatesLicenseChecker;
    }

    public async Task<CreatePlatformHubGitCredentialResponse> Handle(CreatePlatformHubGitCredentialCommand command, CancellationToken cancellationToken)
    {
        // Runs before any ID is allocated or any document is stored.
        processTemplatesLicenseChecker.CheckProcessTemplates();

        // The allocator is asked for an ID of the GitCredential type, and the result is cast to
        // GitCredentialId. The same ID goes into the model and into the response.
        var id = ((GitCredentialId)await idAllocator.AllocateIdAsync(typeof(GitCredential), typeof(GitCredentialId), cancellationToken));
        
        var model = Create(id, command);

        await platformHubGitCredentialDocumentStore.Add(model, cancellationToken);

        return new CreatePlatformHubGitCredentialResponse(id);
    }

    // ReSharper disable once MemberCanBePrivate.Global
    internal static PlatformHubGitCredential Create(GitCredentialId id, CreatePlatformHubGitCredentialCommand command)
    {
        // Accepts only a password whose Action is IsNewOrOverwrite and whose NewValue is neither
        // null nor empty. A null Password, any other action or an empty string all reach the
        // throw, and the failure is keyed by the property name "Password".
        if (command.Details.Password is not { Action: CalvaDor.MessageContracts.SensitiveValue.InboundAction.IsNewOrOverwrite } ||
            string.IsNullOrEmpty(command.Details.Password.NewValue))
        {
            throw new DomainValidationException(
                new ValidationResult(
                    [
                        new ValidationFailure($"{nameof(command.Details.Password)}", "The Password field is required.")
                    ]));
        }

        var details = new UsernamePasswordGitCredentialDetails(
            command.Details.Username,
            command.Details.Password.NewValue.ToSensitiveString());

        // The model is built from the raw ID value, the command's name and the
        // username-and-password details, and the description is set afterwards.
        var model = new PlatformHubGitCredential(id.Value, command.Name, details);
        model.ChangeDescription(command.Description);
        
        // Restrictions are applied only when the command carries them and Enabled is true, and
        // each allowed repository string becomes a RepositoryUrlPattern. For a null
        // RepositoryRestrictions or for Enabled false, EnableRepositoryRestrictions is not called.
        if (command.RepositoryRestrictions?.Enabled ?? false)
            model.EnableRepositoryRestrictions(command.RepositoryRestrictions.AllowedRepositories.Select(r => new RepositoryUrlPattern(r)).ToArray());
        
        return model;
    }
}
