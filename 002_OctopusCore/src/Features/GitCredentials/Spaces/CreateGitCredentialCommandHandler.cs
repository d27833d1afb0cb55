/*
 * Handles a create command for a space-scoped Git credential. It allocates an id from the document
 * store, builds the credential from the command, stores it, and returns the new id with a self
 * link resolved from the space's Git credential route. A missing or empty new password raises a
 * domain validation exception before anything is stored, though by then the id has already been
 * allocated.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FluentValidation.Results;
using Octopus.Core.Features.GitCredentials.Spaces.MessageContracts;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.GitCredentials;
using Octopus.Core.Model.GitCredentials.Spaces;
using Octopus.Core.Persistence;
using Octopus.Core.Routes;
using Octopus.Core.Util;
using Octopus.Data.Model;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.GitCredentials;
using LinkCollection = CalvaDor.MessageContracts.LinkCollection;

namespace Octopus.Core.Features.GitCredentials.Spaces;

public class CreateGitCredentialCommandHandler (IDocumentStore<SpaceGitCredential, string> gitCredentialDocumentStore)
    : IHandleCommand<CreateGitCredentialCommand, CreateGitCredentialResponse>
{
    public async Task<CreateGitCredentialResponse> Handle(CreateGitCredentialCommand command,
        CancellationToken cancellationToken)
    {
        // The id is allocated first because the entity constructor needs it, and the self link
        // below is built from the same value.
        var id = await gitCredentialDocumentStore.AllocateId(cancellationToken);
        var gitCredential = CreateGitCredential(id, command);
        
        await gitCredentialDocumentStore.Add(gitCredential, cancellationToken);

        return new CreateGitCredentialResponse(gitCredential.Id.ToGitCredentialId(), 
                                               LinkCollection.Self(UrlTemplate.Resolve(Route.Api.ForSpace(command.SpaceId).GitCredentials.Get, new { gitCredentialId = gitCredential.Id })!));
    }

    /// <summary>
    /// Static and internal, so it depends only on its arguments. The password check covers three
    /// cases that all fail the same way: a null Password, a Password whose HasValue is false, or an
    /// empty NewValue. Each produces one failure keyed on the Password property name.
    /// </summary>
    internal static SpaceGitCredential CreateGitCredential(string id, CreateGitCredentialCommand command)
    {
        if (command.Details.Password?.HasValue != true || string.IsNullOrEmpty(command.Details.Password.NewValue))
        {
            throw new DomainValidationException(new ValidationResult(new []
            {
                new ValidationFailure(nameof(UsernamePasswordGitCredentialDetails.Password), "The Password field is required.")
            }));
        }

        // The password is wrapped as a sensitive string, while the username is passed as given.
        var credentialDetails = new UsernamePasswordGitCredentialDetails(command.Details.Username, command.Details.Password.NewValue.ToSensitiveString());
        
        var gitCredential = new SpaceGitCredential(id, command.SpaceId, command.Name, credentialDetails);
            gitCredential.ChangeDescription(command.Description);

        // Restrictions are applied only when Enabled is explicitly true; a null restrictions
        // object or false skips the call. Each allowed repository string becomes one URL pattern,
        // so two entries give a two-element array.
        if (command.RepositoryRestrictions?.Enabled == true)
        {
            gitCredential.EnableRepositoryRestrictions(
                command.RepositoryRestrictions.AllowedRepositories.Select(r => new RepositoryUrlPattern(r)).ToArray());
        }

        return gitCredential;
    }
}
