/*
 * Creates a shared Git credential from a command and stores it. Handle asks the document store for
 * a new id, has the static CreateGitCredential build the model, adds it to the store, and returns
 * the typed id along with a self link. CreateGitCredential does the validation and throws before
 * anything is stored. The id is allocated before validation runs, so a rejected command still
 * reaches AllocateId.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.GitCredentials;
using Octopus.Core.Persistence;
using Octopus.Core.Routes;
using Octopus.Core.Util;
using Octopus.Data.Model;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.GitCredentials;

namespace Octopus.Core.Features.GitCredentials;

public class CreateGitCredentialCommandHandler : IHandleCommand<MessageContracts.CreateGitCredentialCommand, MessageContracts.CreateGitCredentialResponse>
{
    readonly IDocumentStore<Model.GitCredentials.GitCredential, string> gitCredentialDocumentStore;

    public CreateGitCredentialCommandHandler(IDocumentStore<Model.GitCredentials.GitCredential, string> gitCredentialDocumentStore)
    {
        this.gitCredentialDocumentStore = gitCredentialDocumentStore;
    }

    public async Task<MessageContracts.CreateGitCredentialResponse> Handle(MessageContracts.CreateGitCredentialCommand command, CancellationToken cancellationToken)
    {
        var id = await gitCredentialDocumentStore.AllocateId(cancellationToken);
        var gitCredential = CreateGitCredential(id, command);

        await gitCredentialDocumentStore.AddAsync(gitCredential, cancellationToken);

        // The self link uses the space id from the command and the same id that was just stored,
        // so it resolves to the record added above.
        var response = new MessageContracts.CreateGitCredentialResponse(gitCredential.Id.ToGitCredentialId(),
                                                                         LinkCollection.Self(UrlTemplate.Resolve(Route.Api.ForSpace(command.SpaceId).GitCredentials.Get, new { id = gitCredential.Id }, false)));

        return response;
    }

    internal static Model.GitCredentials.GitCredential CreateGitCredential(string id, MessageContracts.CreateGitCredentialCommand command)
    {
        // The password must be present (HasValue) and its NewValue must be neither null nor empty.
        // Otherwise a ValidationException is raised against the "Password" field.
        if (command.Details.Password is not { HasValue: true } || string.IsNullOrEmpty(command.Details.Password.NewValue))
            throw new ValidationException(new FluentValidation.Results.ValidationResult([new("Password", "The Password field is required.")]));

        var details = new UsernamePasswordGitCredentialDetails(command.Details.Username, command.Details.Password.NewValue.ToSensitiveString());

        // The allow list is enabled only when settings are supplied and Enabled is true. Null
        // settings produce a disabled allow list.
        var urlAllowListSettings = command.UrlAllowListSettings?.Enabled == true
                                       ? GitCredentialAllowListSettings.CreateEnabled(command.UrlAllowListSettings.UrlAllowList)
                                       : GitCredentialAllowListSettings.CreateDisabled();

        // The description is trimmed and checked against a limit of 10240 characters. A null
        // EnforceHttps becomes false.
        return new Model.GitCredentials.GitCredential(id, command.SpaceId, command.Name, command.Description.TrimAndVerifyLengthLessThan(10240), urlAllowListSettings, command.EnforceHttps.GetValueOrDefault(), details);
    }
}
