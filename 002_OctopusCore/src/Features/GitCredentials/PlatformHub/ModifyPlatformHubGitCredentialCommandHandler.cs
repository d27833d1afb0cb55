/*
 * Applies a modify command to a stored Platform Hub git credential. After a process templates
 * license check, it loads the credential by id and overwrites its name, description, username,
 * password and repository restrictions in place, then writes it back. Update is internal and
 * static, so it needs no handler instance or store. Only username and password credentials are
 * accepted, and the password changes only when the command asks to replace it.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.GitCredentials.PlatformHub.MessageContracts;
using Octopus.Core.Features.GitCredentials.Spaces.MessageContracts;
using Octopus.Core.Features.ProcessTemplates;
using Octopus.Core.Infrastructure;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.GitCredentials;
using Octopus.Core.Model.GitCredentials.PlatformHub;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using static CalvaDor.MessageContracts.SensitiveValue;

namespace Octopus.Core.Features.GitCredentials.PlatformHub;

public class ModifyPlatformHubGitCredentialCommandHandler : IHandleCommand<ModifyPlatformHubGitCredentialCommand, ModifyPlatformHubGitCredentialResponse>
{
    readonly IDocumentStore<PlatformHubGitCredential, string> platformHubGitCredentialDocumentStore;
    readonly ProcessTemplatesLicenseChecker processTemplatesLicenseChecker;

    /// <summary>
    ///     This pattern of injecting the store and using it to query documents matches the approach taken throughout
    ///     the entire solution rather than going through a repository to retrieve Platform Hub git credentials using the
    ///     IRepository created through the IOctopusRepository
    /// </summary>
    public ModifyPlatformHubGitCredentialCommandHandler(IDocumentStore<PlatformHubGitCredential, string> platformHubGitCredentialDocumentStore,
        ProcessTemplatesLicenseChecker processTemplatesLicenseChecker)
    {
        this.platformHubGitCredentialDocumentStore = platformHubGitCredentialDocumentStore;
        this.processTemplatesLicenseChecker = processTemplatesLicenseChecker;
    }

    public async Task<ModifyPlatformHubGitCredentialResponse> Handle(ModifyPlatformHubGitCredentialCommand command, CancellationToken cancellationToken)
    {
        processTemplatesLicenseChecker.CheckProcessTemplates();

        var gitCredential = await platformHubGitCredentialDocumentStore.GetAsync(command.Id.Value, cancellationToken);
        Update(command, gitCredential);

        // The changes made by Update live only on the loaded object until this call persists them.
        await platformHubGitCredentialDocumentStore.Update(gitCredential, cancellationToken);

        return new ModifyPlatformHubGitCredentialResponse();
    }

    internal static void Update(ModifyPlatformHubGitCredentialCommand command, PlatformHubGitCredential gitCredential)
    {
        gitCredential.ChangeName(command.Name);
        // The description goes through TrimAndVerifyLengthLessThan with a limit of 10240 before it
        // is stored.
        gitCredential.ChangeDescription(command.Description.TrimAndVerifyLengthLessThan(10240));
        // Details are updated before restrictions, so an unsupported credential type throws before
        // restrictions change; the name and description have already changed on the loaded object,
        // but nothing is saved.
        UpdateDetails(command, gitCredential);
        UpdateRestrictions(command, gitCredential);
    }

    static void UpdateDetails(ModifyPlatformHubGitCredentialCommand command, PlatformHubGitCredential gitCredential)
    {
        // Any other details type fails here, before the username or password is touched.
        if (gitCredential.Details is not UsernamePasswordGitCredentialDetails credentialDetails)
        {
            throw new InvalidOperationException(
                $"Only {nameof(UsernamePasswordGitCredentialDetails)} are supported.");
        }

        credentialDetails.ChangeUsername(command.Details.Username);

        // Password must not be null for an operation by design
        switch (command.Details.Password?.Action)
        {
            // DoNotModify keeps the stored password unchanged, while the username is still
            // updated.
            case InboundAction.DoNotModify:
                break;
            case InboundAction.Replace:
                credentialDetails.ChangePassword(command.Details.Password.NewValue!);
                break;
            // A null Password, or any other action, fails validation as a missing Password field.
            default:
                throw new DomainValidationException(new FluentValidation.Results.ValidationResult([new FluentValidation.Results.ValidationFailure("Password", "The Password field is required.")]));
        }
    }

    static void UpdateRestrictions(ModifyPlatformHubGitCredentialCommand command, PlatformHubGitCredential gitCredential)
    {
        // Restrictions are enabled only when the command says so; a null RepositoryRestrictions or
        // Enabled set to false disables them. Each allowed repository string becomes a
        // RepositoryUrlPattern.
        if (command.RepositoryRestrictions?.Enabled == true)
        {
            gitCredential.EnableRepositoryRestrictions(command.RepositoryRestrictions.AllowedRepositories.Select(r => new RepositoryUrlPattern(r)).ToArray());
        }
        else
        {
            gitCredential.DisableRepositoryRestrictions();
        }
    }
}
