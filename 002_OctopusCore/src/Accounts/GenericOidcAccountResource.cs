/*
 * API shape of an OIDC account; GenericOidcAccountDetailsMapper copies it to and from the model.
 */
using System.Collections.Generic;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;

namespace Octopus.Core.Accounts;

internal class GenericOidcAccountResource : AccountDetailsResource
{
    public override AccountType AccountType => AccountTypes.GenericOidcAccountType;

    public string? Audience { get; set; }

    /// <summary>
    /// Null arrays are allowed here; the mapper turns them into empty sequences in the model.
    /// </summary>
    public string[]? DeploymentSubjectKeys { get; set; }

    public string[]? HealthCheckSubjectKeys { get; set; }

    public string[]? AccountTestSubjectKeys { get; set; }

    public Dictionary<string, string> CustomClaims { get; set; } = new();
}
