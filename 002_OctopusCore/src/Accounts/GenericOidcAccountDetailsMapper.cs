/*
 * Converts between the stored OIDC account model and its API resource, in both directions.
 */
using System;
using System.Linq;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;
using Octopus.TinyTypes;

namespace Octopus.Core.Accounts;

internal class GenericOidcAccountDetailsMapper : IMapAccountDetails
{
    public AccountDetailsResource MapToResource(AccountDetails source)
    {
        // Casts directly, so any other account type throws InvalidCastException.
        var account = (GenericOidcAccountDetails)source;
        // Claims are copied into a new dictionary and subject keys into new arrays, so changing
        // the resource's collections does not touch the model's.
        var result = new GenericOidcAccountResource
        {
            CustomClaims = account.CustomClaims?.ToDictionary(kvp => kvp.Key, kvp => kvp.Value) ?? new(),
            DeploymentSubjectKeys = account.DeploymentSubjectKeys.ToArray(),
            HealthCheckSubjectKeys = account.HealthCheckSubjectKeys.ToArray(),
            AccountTestSubjectKeys = account.AccountTestSubjectKeys.ToArray()
        };

        // A null audience stays null; otherwise surrounding whitespace is removed.
        result.Audience = account.Audience?.Trim();

        return result;
    }

    public AccountDetails CreateModel(AccountDetailsResource source, AccountDetails existing)
    {
        var account = (GenericOidcAccountResource)source;
        // Uses the validating constructor, so claims from the request pass CustomClaimValidator;
        // null subject key arrays become empty sequences.
        var result = new GenericOidcAccountDetails(account.CustomClaims)
        {
            DeploymentSubjectKeys = account.DeploymentSubjectKeys ?? Enumerable.Empty<string>(),
            HealthCheckSubjectKeys = account.HealthCheckSubjectKeys ?? Enumerable.Empty<string>(),
            AccountTestSubjectKeys = account.AccountTestSubjectKeys ?? Enumerable.Empty<string>()
        };

        var existingDetails = existing as GenericOidcAccountDetails;
        // A null or empty audience becomes empty; " api " becomes "api".
        result.Audience = string.IsNullOrEmpty(account.Audience) ? string.Empty : account.Audience.Trim();
        // The resource has no Jwt, so the token is carried over from the existing account. It is
        // empty when there is no existing account or that account is another type.
        result.Jwt = existingDetails?.Jwt ?? string.Empty;

        return result;
    }
}
