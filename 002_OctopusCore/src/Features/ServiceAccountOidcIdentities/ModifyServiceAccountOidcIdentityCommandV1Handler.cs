/*
 * Replaces the name, issuer, subject and audience of an existing OIDC identity. It loads the
 * identity first and then the account, and requires the identity to belong to that account. Next
 * it parses the issuer, then rejects the change if another identity on the account already has the
 * same issuer and subject. Finally it applies the four Change calls and saves through the
 * repository.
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

public class ModifyServiceAccountOidcIdentityCommandV1Handler :
    IHandleCommand<ModifyServiceAccountOidcIdentityCommandV1, ModifyServiceAccountOidcIdentityResponseV1>
{
    readonly IOctopusUserStore userStore;
    readonly IServiceAccountOidcIdentitiesRepository repository;

    public ModifyServiceAccountOidcIdentityCommandV1Handler(IOctopusUserStore userStore, IServiceAccountOidcIdentitiesRepository repository)
    {
        this.userStore = userStore;
        this.repository = repository;
    }

    public async Task<ModifyServiceAccountOidcIdentityResponseV1> Handle(ModifyServiceAccountOidcIdentityCommandV1 command, CancellationToken cancellationToken)
    {
        // The identity is looked up before the account, so an unknown identity id throws
        // EntityNotFoundException before the account id is examined.
        var oidcIdentity = await repository.Get(command.Id, cancellationToken) ?? throw new EntityNotFoundException();
        var serviceAccount = userStore.GetById(command.ServiceAccountId) ?? throw new EntityNotFoundException();

        if (oidcIdentity.ServiceAccountId != ((IId<UserId>)serviceAccount).Id)
        {
            // Since the Id's are globally unique, we should not return a different status code if the id does not match the service account.
            throw new EntityNotFoundException();
        }

        // Same absolute-URI rule as creation: relative, null or empty issuers fail here before the
        // duplicate lookup.
        if (!Uri.TryCreate(command.Issuer, UriKind.Absolute, out var issuerUri))
            throw new DomainValidationException(new ValidationResult([
                new ValidationFailure("Issuer", "Issuer must be a valid Uri.")
            ]));

        var existingIdentity = await repository.GetMatchingOidcIdentity(
            serviceAccount,
            issuerUri,
            command.Subject,
            cancellationToken);

        // A match that is the identity being edited is ignored, so saving with an unchanged issuer
        // and subject succeeds. Only a different identity with that pair blocks the change.
        if (existingIdentity != null && existingIdentity.Id != oidcIdentity.Id)
            throw new DomainException("An OIDC identity for this issuer and subject already exists for the service account");

        // Every check runs before the first Change call, so a rejected command leaves the loaded
        // entity untouched.
        oidcIdentity.ChangeName(command.Name);
        oidcIdentity.ChangeIssuer(issuerUri);
        oidcIdentity.ChangeSubject(command.Subject);
        oidcIdentity.ChangeAudience(command.Audience);

        await repository.Update(oidcIdentity, cancellationToken);

        return new ModifyServiceAccountOidcIdentityResponseV1();
    }
}
