/*
 * Fetches one OIDC identity by id for a service account. The account must exist and be a service
 * account. The identity must exist and be owned by that account, otherwise EntityNotFoundException
 * is thrown. The stored fields, with NormalizedIssuer as the issuer, are copied into the response.
 */
using FluentValidation.Results;
using Octopus.Core.Features.ServiceAccountOidcIdentities.MessageContracts;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.ServiceAccountOidcIdentities;
using Octopus.Core.Repositories;
using Octopus.Data.Model;
using Octopus.Data.Storage.User;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.ServiceAccountOidcIdentities;

public class GetServiceAccountOidcIdentityByIdRequestV1Handler :
    IHandleRequest<GetServiceAccountOidcIdentityByIdRequestV1, GetServiceAccountOidcIdentityByIdResponseV1>
{
    readonly IOctopusUserStore userStore;
    readonly IServiceAccountOidcIdentitiesRepository repository;

    public GetServiceAccountOidcIdentityByIdRequestV1Handler(IOctopusUserStore userStore, IServiceAccountOidcIdentitiesRepository repository)
    {
        this.userStore = userStore;
        this.repository = repository;
    }

    public async Task<GetServiceAccountOidcIdentityByIdResponseV1> Handle(GetServiceAccountOidcIdentityByIdRequestV1 request, CancellationToken cancellationToken)
    {
        var serviceAccount = userStore.GetById(request.ServiceAccountId) ?? throw new EntityNotFoundException();

        if (!serviceAccount.IsService)
            throw new DomainValidationException(new ValidationResult([
                new ValidationFailure("ServiceAccountId",
                    "OIDC Identities can only be requested for service accounts.")
            ]));

        // The identity is loaded only after the account checks pass, so a non-service account gets
        // a validation failure whatever the identity id is.
        var oidcIdentity = await repository.Get(request.Id, cancellationToken) ?? throw new EntityNotFoundException();

        // The cast reads the account's Id through IId<UserId>, so the comparison uses the loaded
        // account's own id rather than the id in the request.
        if (oidcIdentity.ServiceAccountId != ((IId<UserId>)serviceAccount).Id)
        {
            // Since the Id's are globally unique, we should not return a different status code if the id does not match the service account.
            throw new EntityNotFoundException();
        }

        // Audience is set in an initializer rather than through the constructor, which takes only
        // the other five values.
        return new GetServiceAccountOidcIdentityByIdResponseV1(
            oidcIdentity.Id,
            oidcIdentity.ServiceAccountId,
            oidcIdentity.Name,
            oidcIdentity.NormalizedIssuer,
            oidcIdentity.Subject
        )
        {
            Audience = oidcIdentity.Audience
        };
    }
}
