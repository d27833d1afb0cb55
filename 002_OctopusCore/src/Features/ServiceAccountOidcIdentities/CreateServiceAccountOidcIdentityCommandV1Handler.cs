/*
 * Creates an OIDC identity for a service account and returns the id allocated for it. The user
 * store supplies the account, which must exist and be a service account. The issuer must parse as
 * an absolute URI. The repository is then used in a fixed order: a lookup for an identity with the
 * same issuer and subject on that account, id allocation, and finally adding the new entity.
 */
using FluentValidation.Results;
using Octopus.Core.Features.ServiceAccountOidcIdentities.MessageContracts;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.ServiceAccountOidcIdentities;
using Octopus.Core.Repositories;
using Octopus.Data.Storage.User;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.ServiceAccountOidcIdentities;

public class CreateServiceAccountOidcIdentityCommandV1Handler : IHandleCommand<CreateServiceAccountOidcIdentityCommandV1, CreateServiceAccountOidcIdentityResponseV1>
{
    readonly IServiceAccountOidcIdentitiesRepository oidcIdentitiesRepository;
    readonly IOctopusUserStore userStore;

    public CreateServiceAccountOidcIdentityCommandV1Handler(IServiceAccountOidcIdentitiesRepository oidcIdentitiesRepository, IOctopusUserStore userStore)
    {
        this.oidcIdentitiesRepository = oidcIdentitiesRepository;
        this.userStore = userStore;
    }

    public async Task<CreateServiceAccountOidcIdentityResponseV1> Handle(CreateServiceAccountOidcIdentityCommandV1 command, CancellationToken cancellationToken)
    {
        // A missing or non-service account throws before the issuer is parsed, as in the other
        // handlers.
        var serviceAccount = userStore.GetById(command.ServiceAccountId) ?? throw new EntityNotFoundException();
        if (!serviceAccount.IsService)
            throw new DomainValidationException(new ValidationResult([
                new ValidationFailure("ServiceAccountId",
                    "OIDC Identities can only be managed for service accounts.")
            ]));

        // UriKind.Absolute rejects relative values such as "/issuer" as well as null or empty
        // input, so the failure is keyed to Issuer and is raised before any repository call.
        if (!Uri.TryCreate(command.Issuer, UriKind.Absolute, out var issuerUri))
            throw new DomainValidationException(new ValidationResult([
                new ValidationFailure("Issuer", "Issuer must be a valid Uri.")
            ]));

        // The lookup takes the parsed Uri rather than the raw string, which is the same value
        // later passed to the constructor.
        var existingIdentity = await oidcIdentitiesRepository.GetMatchingOidcIdentity(
            serviceAccount,
            issuerUri,
            command.Subject,
            cancellationToken);

        // A match raises a plain DomainException rather than a validation failure, so it is
        // reported differently from the Issuer and ServiceAccountId errors.
        if (existingIdentity != null)
            throw new DomainException("An OIDC identity for this issuer and subject already exists for the service account");

        // Allocation happens only after every check has passed, and the same id goes into both the
        // entity and the response.
        var id = await oidcIdentitiesRepository.AllocateId(cancellationToken);
        var identity = new ServiceAccountOidcIdentity(
            id,
            serviceAccount,
            command.Name,
            issuerUri,
            command.Subject,
            command.Audience);

        await oidcIdentitiesRepository.Add(identity, cancellationToken);

        return new CreateServiceAccountOidcIdentityResponseV1(id);
    }
}
