/*
 * Holds an OpenID Connect account's audience, token, subject key lists and custom claims, and
 * turns them into variables. Custom claims come in through either constructor or through
 * ChangeCustomClaims. Only the single-dictionary constructor and ChangeCustomClaims run
 * CustomClaimValidator. ContributeVariables publishes the audience plus one variable per claim.
 * ExpandVariable and GetVariableReferencePropertiesToExpand describe the same two sub-properties,
 * Audience and OpenIdConnect.Jwt, for a variable that references this account.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.EntityFrameworkCore.Metadata;
using Newtonsoft.Json;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;
using Octopus.TinyTypes;
using Octopus.Variables;
using Octopus.Variables.Special;

namespace Octopus.Core.Accounts;

internal class GenericOidcAccountDetails : AccountDetails, IExpandVariableForAccountDetails, IOpenIdConnectAccountDetails
{
    public string
        Jwt { get; set; } = string.Empty;

    public string
        Audience { get; set; } = string.Empty;

    /// <summary>
    /// The subject key lists start as empty sequences, and the mapper never assigns null to them,
    /// so enumerating them needs no null check.
    /// </summary>
    public IEnumerable<string> DeploymentSubjectKeys { get; set; } = Enumerable.Empty<string>();

    public IEnumerable<string> HealthCheckSubjectKeys { get; set; } = Enumerable.Empty<string>();

    public IEnumerable<string> AccountTestSubjectKeys { get; set; } = Enumerable.Empty<string>();

    public IReadOnlyDictionary<string, string> CustomClaims { get; private set; } = new Dictionary<string, string>();

    /// <summary>
    /// Assigns the dictionary as given, without running CustomClaimValidator; a null argument
    /// becomes an empty dictionary. The entity type parameter is not read.
    /// </summary>
    public GenericOidcAccountDetails(IEntityType entityType, Dictionary<string, string> customClaims)
    {
        CustomClaims = customClaims ?? new Dictionary<string, string>();
    }

    /// <summary>
    /// Goes through ChangeCustomClaims, so the claims are validated; on null, the initializer's
    /// empty dictionary stays.
    /// </summary>
    public GenericOidcAccountDetails(Dictionary<string, string> customClaims)
    {
        ChangeCustomClaims(customClaims);
    }

    public override AccountType AccountType => AccountTypes.GenericOidcAccountType;

    [JsonIgnore]
    public VariableType ExpandsVariableType => VariableType.GenericOidcAccount;

    /// <summary>
    /// Expansion applies only when both ids are equal under ordinary string equality; two nulls
    /// also match.
    /// </summary>
    public bool CanExpand(string id, string referencedEntityId) => id == referencedEntityId;

    public override IEnumerable<Variable> ContributeVariables()
    {
        yield return new(SpecialVariables.Account.OpenIdConnect.Audience, Audience);
        // Each claim yields one variable named from its key, so claims {"tenant": "a", "env": "b"}
        // add two variables after the audience one.
        foreach (var claim in CustomClaims)
        {
            yield return new(SpecialVariables.Account.OpenIdConnect.CustomClaim(claim.Key), claim.Value);   
        }
    }

    public override IEnumerable<Variable> ExpandVariable(Variable variable)
    {
        // Because this is an iterator, the type check and its exception run on first enumeration,
        // not when the method is called.
        if (variable.Type != ExpandsVariableType)
        {
            throw new InvalidOperationException($"Can only expand variables for type {ExpandsVariableType}");
        }

        yield return new(variable.Name + ".Audience", Audience);
        // The Jwt sub-variable is emitted with an empty value; the stored Jwt is not read here.
        yield return new(variable.Name + ".OpenIdConnect.Jwt", string.Empty);
    }

    public IEnumerable<(string Path, bool Sensitive)> GetVariableReferencePropertiesToExpand(VariableType
        variableType)
    {
        if (variableType != ExpandsVariableType)
        {
            throw new InvalidOperationException($"Can only expand variables for type {ExpandsVariableType}");
        }

        // The paths match ExpandVariable's suffixes; Jwt is flagged sensitive and Audience is not.
        yield return (nameof(Audience), false);
        yield return ("OpenIdConnect.Jwt", true);
    }

    public override Credentials GetCredential() => new("", string.Empty);

    public void ChangeCustomClaims(Dictionary<string, string> claims)
    {
        if (claims == null)
        {
            return;
        }
        // Validation runs before the assignment, so if ValidateClaims throws, the previous claims
        // stay in place.
        CustomClaimValidator.ValidateClaims(claims);
        CustomClaims = claims;
    }
}
