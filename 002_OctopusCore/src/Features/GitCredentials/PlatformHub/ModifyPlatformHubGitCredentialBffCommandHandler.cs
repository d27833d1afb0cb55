/*
 * Applies a platform hub modify command to a stored platform hub git credential. Handle loads the
 * document by the command's id, UpdateGitCredential changes it in memory, and then the store is
 * updated and the saved model is mapped to a GitCredentialResource for the response.
 * UpdateGitCredential changes the name and description before it checks the details type and the
 * password. A throw there therefore leaves the loaded model partly changed, but nothing is
 * written, because Update runs only after UpdateGitCredential returns.
 */
using FluentValidation.Results;
using Octopus.Core.Extensions;
using Octopus.Core.Features.GitCredentials.Mapping;
using Octopus.Core.Features.GitCredentials.PlatformHub.MessageContracts;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.GitCredentials;
using Octopus.Core.Model.GitCredentials.PlatformHub;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.GitCredentials;

namespace Octopus.Core.Features.GitCredentials.PlatformHub;

public class ModifyPlatformHubGitCredentialBffCommandHandler : IHandleCommand<ModifyPlatformHubGitCredentialBffCommand, ModifyPlatformHubGitCredentialBffResponse>
{
    private readonly IDocumentStore<PlatformHubGitCredential, string> platformHubGitCredentialDocumentStore;

    public ModifyPlatformHubGitCredentialBffCommandHandler(
        IDocumentStore<PlatformHubGitCredential, string> platformHubGitCredentialDocumentStore)
    {
        this.platformHubGitCredentialDocumentStore = platformHubGitCredentialDocumentStore;
    }

    public async Task<ModifyPlatformHubGitCredentialBffResponse> Handle(ModifyPlatformHubGitCredentialBffCommand command, CancellationToken cancellationToken)
    {
        var gitCredential = await platformHubGitCredentialDocumentStore.GetAsync(command.Id.Value, cancellationToken);
        UpdateGitCredential(gitCredential, command);

        await platformHubGitCredentialDocumentStore.Update(gitCredential, cancellationToken);

        return new ModifyPlatformHubGitCredentialBffResponse(gitCredential.ToGitCredentialResource());
    }

    internal static void UpdateGitCredential(PlatformHubGitCredential model, ModifyPlatformHubGitCredentialBffCommand command)
    {
        model.ChangeName(command.Name);
        model.ChangeDescription(command.Description.TrimAndVerifyLengthLessThan(10240));

        // Only username/password details can be edited. Any other detail type throws before the
        // username or password is touched.
        if (model.Details is not UsernamePasswordGitCredentialDetails currentDetails)
        {
            throw new InvalidOperationException($"Only {nameof(UsernamePasswordGitCredentialDetails)} is supported.");
        }

        currentDetails.ChangeUsername(command.Details.Username);
        // The contract marks Password nullable, but every modify still needs a new, non-empty
        // password. A null value, a SensitiveValue without a value, or an empty NewValue each fail
        // with a Password validation error.
        if (command.Details.Password is null || !command.Details.Password.HasValue || command.Details.Password.NewValue == "")
        {
            throw new ValidationException(new ValidationResult(new[]
            {
                new ValidationFailure( "Password", "The Password field is required." )
            }));
        }

        var password = command.Details.Password.NewValue;
        if (password is not null)
            currentDetails.ChangePassword(password);
    }
}
