/*
 * Applies an edit command to a stored Git credential. Handle loads the credential, mutates it in
 * memory through UpdateGitCredential, saves it with UpdateAsync, and only then publishes
 * GitCredentialModifiedEvent. If the update throws, neither the save nor the publish happens.
 * RefreshModifiedCredentialInRepositoryCache subscribes to that event.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.GitCredentials;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.GitCredentials;

namespace Octopus.Core.Features.GitCredentials;

public class ModifyGitCredentialCommandHandler : IHandleCommand<MessageContracts.ModifyGitCredentialCommand, MessageContracts.ModifyGitCredentialResponse>
{
    readonly IMediator mediator;
    readonly IDocumentStore<Model.GitCredentials.GitCredential, string> gitCredentialDocumentStore;
    
    public ModifyGitCredentialCommandHandler(IDocumentStore<Model.GitCredentials.GitCredential, string> gitCredentialDocumentStore, IMediator mediator)
    {
        this.gitCredentialDocumentStore = gitCredentialDocumentStore;
        this.mediator = mediator;
    }

    public async Task<MessageContracts.ModifyGitCredentialResponse> Handle(MessageContracts.ModifyGitCredentialCommand command, CancellationToken cancellationToken)
    {
        var gitCredential = await gitCredentialDocumentStore.GetAsync(command.Id.Value, cancellationToken);
        UpdateGitCredential(gitCredential, command);
        await gitCredentialDocumentStore.UpdateAsync(gitCredential, cancellationToken);
        await mediator.Publish(new MessageContracts.GitCredentialModifiedEvent(gitCredential.Id.ToGitCredentialId()), cancellationToken);
        return new MessageContracts.ModifyGitCredentialResponse();
    }
    
        /// <summary>
        /// The name and description change before the details type check. A throw further down
        /// therefore leaves those edits only on the in-memory model, which is never saved.
        /// </summary>
        internal static void UpdateGitCredential(GitCredential model, MessageContracts.ModifyGitCredentialCommand command)
    {
        model.ChangeName(command.Name);
        model.ChangeDescription(command.Description.TrimAndVerifyLengthLessThan(10240));

        if (model.Details is not UsernamePasswordGitCredentialDetails usernamePasswordGitCredentialDetails)
            throw new InvalidOperationException("Only UsernamePasswordGitCredentialDetails is supported.");

        usernamePasswordGitCredentialDetails.ChangeUsername(command.Details.Username);
        // This rejects an absent password and an empty string. A NewValue of null passes this
        // check, unlike in create, and the next step then keeps the stored password.
        if (command.Details.Password is not { HasValue: true } || command.Details.Password.NewValue == "")
            throw new ValidationException(new FluentValidation.Results.ValidationResult([new("Password", "The Password field is required.")]));

        if (command.Details.Password.NewValue is { } newPassword)
            usernamePasswordGitCredentialDetails.ChangePassword(newPassword);

        // Null allow-list settings leave the current ones unchanged. Otherwise they are switched
        // on with the given list or switched off.
        if (command.UrlAllowListSettings is not null)
        {
            if (command.UrlAllowListSettings.Enabled)
                model.EnableAllowList(command.UrlAllowListSettings.UrlAllowList);
            else
                model.DisableAllowList();
        }

        // A null EnforceHttps keeps the stored value.
        if (command.EnforceHttps.HasValue)
            model.ChangeEnforceHttps(command.EnforceHttps.Value);
    }
}

/// <summary>
/// Handles the GitCredentialModifiedEvent that Handle publishes after saving. Its body only awaits
/// an already completed task.
/// </summary>
public class RefreshModifiedCredentialInRepositoryCache : IEventuallyHandleEventOnEveryNode<MessageContracts.GitCredentialModifiedEvent>
{
    public async Task Handle(MessageContracts.GitCredentialModifiedEvent e, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
    }
}
