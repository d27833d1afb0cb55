/*
 * Returns one page of OIDC identities for a service account, together with a count, the configured
 * token issuer and the account's identification token. After confirming that the account exists
 * and is a service account, it fetches the page and count in a single repository call. It then
 * asserts view access on each returned identity and maps each one to a resource.
 */
using FluentValidation.Results;
using Octopus.Core.Authentication;
using Octopus.Core.Features.ServiceAccountOidcIdentities.MessageContracts;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.ServiceAccountOidcIdentities;
using Octopus.Core.Security.Permissions;
using Octopus.Core.Repositories;
using Octopus.Data.Storage.User;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.ServiceAccountOidcIdentities;

public class GetServiceAccountOidcIdentitiesRequestV1Handler :
    IHandleRequest<GetServiceAccountOidcIdentitiesRequestV1, GetServiceAccountOidcIdentitiesResponseV1>
{
    readonly IOctopusUserStore userStore;
    readonly IServiceAccountOidcIdentitiesRepository repository;
    private readonly IAccessChecker<ServiceAccountOidcIdentity> accessChecker;
    private readonly IAccessTokenConfiguration accessTokenConfiguration;

    public GetServiceAccountOidcIdentitiesRequestV1Handler(
        IOctopusUserStore userStore,
        IServiceAccountOidcIdentitiesRepository repository,
        IAccessChecker<ServiceAccountOidcIdentity> accessChecker,
        IAccessTokenConfiguration accessTokenConfiguration
    )
    {
        this.userStore = userStore;
        this.repository = repository;
        this.accessChecker = accessChecker;
        this.accessTokenConfiguration = accessTokenConfiguration;
    }

    public async Task<GetServiceAccountOidcIdentitiesResponseV1> Handle(GetServiceAccountOidcIdentitiesRequestV1 request, CancellationToken cancellationToken)
    {
        var serviceAccount = userStore.GetById(request.ServiceAccountId) ?? throw new EntityNotFoundException();

        if (!serviceAccount.IsService)
            throw new DomainValidationException(new ValidationResult([
                new ValidationFailure("ServiceAccountId",
                    "OIDC Identities can only be requested for service accounts.")
            ]));

        // Skip and Take are passed through unchanged, so how null or out-of-range values behave is
        // decided by the repository.
        var (identities, totalCount) = await repository.GetForServiceAccountWithCount(serviceAccount, request.Skip, request.Take, cancellationToken);

        // If AssertCanView throws for any identity, the whole request fails instead of that
        // identity being filtered out. An empty page performs no checks.
        foreach (var oidcIdentity in identities)
        {
            accessChecker.AssertCanView(oidcIdentity);
        }

        // The issuer at the top of the response comes from token configuration, not from the
        // identities. Each resource reports NormalizedIssuer as its issuer, and ToList
        // materializes the mapping before the response is built.
        return new GetServiceAccountOidcIdentitiesResponseV1(
            accessTokenConfiguration.Issuer,
            serviceAccount.IdentificationToken.ToString(),
            identities.Select(identity => new ServiceAccountOidcIdentityResource(
                identity.Id,
                identity.ServiceAccountId,
                identity.Name,
                identity.NormalizedIssuer,
                identity.Subject,
                identity.Audience
            )).ToList(),
            totalCount);
    }
}
