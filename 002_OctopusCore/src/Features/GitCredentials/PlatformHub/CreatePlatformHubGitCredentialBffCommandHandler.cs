/*
 * Creates a platform hub Git credential. Handle gets an id from IIdAllocator, keyed by the
 * GitCredential model type and cast to GitCredentialId. CreatePlatformHubGitCredential validates
 * the command and builds the model, and the handler then stores it. The response carries the full
 * mapped resource rather than an id and link. Unlike a space credential, this model takes no space
 * id, allow list or EnforceHttps.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.GitCredentials.Mapping;
using Octopus.Core.Features.GitCredentials.PlatformHub.MessageContracts;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.GitCredentials;
using Octopus.Core.Model.GitCredentials.PlatformHub;
using Octopus.Core.Persistence;
using Octopus.Data.Model;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.GitCredentials;

namespace Octopus.Core.Features.GitCredentials.PlatformHub;

public class CreatePlatformHubGitCredentialBffCommandHandler : IHandleCommand<CreatePlatformHubGitCredentialBffCommand, CreatePlatformHubGitCredentialBffResponse>
{
    readonly IDocumentStore<Model.GitCredentials.PlatformHub.PlatformHubGitCredential, string> platformHubGitCredentialDocumentStore;
    readonly IIdAllocator idAllocator;

    public CreatePlatformHubGitCredentialBffCommandHandler(IDocumentStore<Model.GitCredentials.PlatformHub.PlatformHubGitCredential, string> platformHubGitCredentialDocumentStore,
                                                           IIdAllocator idAllocator)
    {
        this.platformHubGitCredentialDocumentStore = platformHubGitCredentialDocumentStore;
        this.idAllocator = idAllocator;
    }

    public async Task<CreatePlatformHubGitCredentialBffResponse> Handle(CreatePlatformHubGitCredentialBffCommand bffCommand, CancellationToken cancellationToken)
    {
        // The allocator is asked for an id using the GitCredential type, not the PlatformHub type,
        // so both kinds of credential draw ids from the same id type.
        var id = (GitCredentialId)await idAllocator.AllocateIdAsync(typeof(Model.GitCredentials.GitCredential), typeof(GitCredentialId), cancellationToken);
        var platformHubGitCredential = CreatePlatformHubGitCredential(id, bffCommand);

        await platformHubGitCredentialDocumentStore.AddAsync(platformHubGitCredential, cancellationToken);

        return new CreatePlatformHubGitCredentialBffResponse(platformHubGitCredential.ToGitCredentialResource());
    }

    internal static Model.GitCredentials.PlatformHub.PlatformHubGitCredential CreatePlatformHubGitCredential(GitCredentialId id, CreatePlatformHubGitCredentialBffCommand bffCommand)
    {
        // The password rule matches the space-level create: it must be present, non-null and
        // non-empty, or a ValidationException is raised for "Password".
        if (bffCommand.Details.Password is not { HasValue: true } || string.IsNullOrEmpty(bffCommand.Details.Password.NewValue))
            throw new ValidationException(new FluentValidation.Results.ValidationResult([new("Password", "The Password field is required.")]));

        var details = new UsernamePasswordGitCredentialDetails(bffCommand.Details.Username, bffCommand.Details.Password.NewValue.ToSensitiveString());

        // The model receives the raw string inside the typed id. The description goes through the
        // same trim and 10240-character check as space credentials.
        return new Model.GitCredentials.PlatformHub.PlatformHubGitCredential(id.Value, bffCommand.Name, bffCommand.Description.TrimAndVerifyLengthLessThan(10240), details);
    }
}
