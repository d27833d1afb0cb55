/*
 * Applies a ModifyGitCredentialCommand to a stored space Git credential. Handle loads the document
 * by ID, UpdateGitCredential changes the name, description, details and restrictions in place, the
 * store writes the document back, and a GitCredentialModifiedEvent is published with the
 * credential's ID. The event is published only after Update returns, so a rejected command
 * publishes nothing. UpdateGitCredential is internal and static and works without a store.
 */
using FluentValidation.Results;
using Octopus.Core.Extensions;
using Octopus.Core.Features.GitCredentials.Spaces.MessageContracts;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.GitCredentials;
using Octopus.Core.Model.GitCredentials.Spaces;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.GitCredentials;

namespace Octopus.Core.Features.GitCredentials.Spaces;

public class ModifyGitCredentialCommandHandler : IHandleCommand<ModifyGitCredentialCommand, ModifyGitCredentialResponse>
{
    readonly IMediator mediator;
    readonly IDocumentStore<SpaceGitCredential, string> gitCredentialDocumentStore;

    public ModifyGitCredentialCommandHandler(
        IDocumentStore<SpaceGitCredential, string> gitCredentialDocumentStore,
        IMediator mediator)
    {
        this.gitCredentialDocumentStore = gitCredentialDocumentStore;
        this.mediator = mediator;
    }

    public async Task<ModifyGitCredentialResponse> Handle(ModifyGitCredentialCommand command, CancellationToken cancellationToken)
    {
        var gitCredential = await gitCredentialDocumentStore.GetAsync(command.Id.Value, cancellationToken);
        // Mutates the loaded instance. Nothing is persisted until Update runs on the next
        // statement.
        UpdateGitCredential(gitCredential, command);
        
        await gitCredentialDocumentStore.Update(gitCredential, cancellationToken);

        await mediator.Publish(new GitCredentialModifiedEvent(gitCredential.Id.ToGitCredentialId()), cancellationToken);
        
        return new ModifyGitCredentialResponse();
    }
    
    // ReSharper disable once MemberCanBePrivate.Global
    internal static void UpdateGitCredential(SpaceGitCredential model, ModifyGitCredentialCommand command)
    {
        model.ChangeName(command.Name);
        model.ChangeDescription(command.Description.TrimAndVerifyLengthLessThan(10240));
        
        UpdateDetails(model, command);
        UpdateRestrictions(model, command);
    }

    static void UpdateDetails(SpaceGitCredential model, ModifyGitCredentialCommand command)
    {
        // Only username-and-password details can be modified. Any other stored details type throws
        // InvalidOperationException before the details change.
        if (model.Details is not UsernamePasswordGitCredentialDetails usernamePassword)
        {
            throw new InvalidOperationException("Only UsernamePasswordGitCredentialDetails is supported.");
        }
        
        // The username changes before the password is checked. If the check below throws, Handle
        // never reaches Update, so the changed username is not stored.
        usernamePassword.ChangeUsername(command.Details.Username);
            
        // Passes only when HasValue is true and NewValue is not the empty string, and a null
        // Password throws. A null NewValue also passes this pattern, because null is not "".
        if (command.Details.Password is not { HasValue: true, NewValue: not "" })
        {
            throw new DomainValidationException(new ValidationResult([new ValidationFailure($"{nameof(command.Details.Password)}", "The Password field is required.")]));
        }
            
        // Only a non-null NewValue replaces the password. A null one leaves the stored password
        // unchanged.
        switch (command.Details.Password.NewValue)
        {
            case { } newValue:
                usernamePassword.ChangePassword(newValue);
                break;
        };
    }

    static void UpdateRestrictions(SpaceGitCredential model, ModifyGitCredentialCommand command)
    {
        // A null RepositoryRestrictions means no change. Otherwise Enabled true replaces the
        // allowed patterns with patterns built from the strings, and Enabled false disables
        // restrictions.
        if (command.RepositoryRestrictions is null)
            return;

        if (command.RepositoryRestrictions.Enabled)
            model.EnableRepositoryRestrictions(command.RepositoryRestrictions.AllowedRepositories.Select(r => new RepositoryUrlPattern(r)).ToArray());
        else
            model.DisableRepositoryRestrictions();
    }
}
