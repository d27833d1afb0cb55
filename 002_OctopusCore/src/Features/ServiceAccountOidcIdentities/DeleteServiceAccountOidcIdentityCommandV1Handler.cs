/*
 * Deletes one OIDC identity from a service account. The account must exist and be a service
 * account. The identity must exist and be owned by that account, and every miss throws
 * EntityNotFoundException. Only after these checks does the repository remove the identity, and an
 * empty response is returned.
 */
using FluentValidation.Results;
using Octopus.Core.Features.ServiceAccountOidcIdentities.MessageContracts;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.ServiceAccountOidcIdentities;
using Octopus.Core.Repositories;
using Octopus.Data.Storage.User;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.ServiceAccountOidcIdentities;

public class DeleteServiceAccountOidcIdentityCommandV1Handler : IHandleCommand<DeleteServiceAccountOidcIdentityCommandV1, DeleteServiceAccountOidcIdentityResponseV1>
{
    readonly IOctopusUserStore userStore;
    readonly IServiceAccountOidcIdentitiesRepository repository;

    public DeleteServiceAccountOidcIdentityCommandV1Handler(IOctopusUserStore userStore, IServiceAccountOidcIdentitiesRepository repository)
    {
        this.userStore = userStore;
        this.repository = repository;
    }

    public async Task<DeleteServiceAccountOidcIdentityResponseV1> Handle(DeleteServiceAccountOidcIdentityCommandV1 command, CancellationToken cancellationToken)
    {
        var serviceAccount = userStore.GetById(command.ServiceAccountId) ?? throw new EntityNotFoundException();
        if (!serviceAccount.IsService)
            throw new DomainValidationException(
                new ValidationResult(
                    [
                        new ValidationFailure("ServiceAccountId",
                            "OIDC Identities can only be managed for service accounts.")
                    ]));

        // The account checks run first, so a non-service account yields a validation failure even
        // when the identity id is unknown.
        var oidcIdentity = await repository.Get(command.Id, cancellationToken) ?? throw new EntityNotFoundException();
        if (oidcIdentity.ServiceAccountId != command.ServiceAccountId)
        {
            // Since the Id's are globally unique, we should not return a different status code if the id does not match the service account.
            throw new EntityNotFoundException();
        }

        // The entity passed to Remove is the instance just loaded, not one rebuilt from the
        // command.
        await repository.Remove(oidcIdentity, cancellationToken);

        return new DeleteServiceAccountOidcIdentityResponseV1();
    }
}
