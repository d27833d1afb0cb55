/*
 * Turns an OIDC context into extra token claims, one for each available resource slug, keyed by a
 * fixed URL prefix followed by a short name. A resource or slug that is null is skipped. The
 * runbook claim is added only for runbook executions. The account and feed claims are added only
 * when the context implements the matching interface.
 */
using System.Collections.Generic;
using Octopus.Core.Model;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;

namespace Octopus.Core.Authentication;

public class NamespacedClaimGenerator : ICustomClaimGenerator
{
    public IDictionary<string, object> Generate(IOpenIdConnectContext context)
    {
        var claims = new Dictionary<string, object>();

        // The ?. means a missing space yields null, so the helper skips the claim instead of
        // throwing.
        AddClaimIfPresent("space", context.Space?.Slug.Value, claims);
        AddClaimIfPresent("target", context.DeploymentTarget, claims);
        AddClaimIfPresent("tenant", context.Tenant, claims);
        AddClaimIfPresent("project", context.Project, claims);
        AddClaimIfPresent("project-group", context.ProjectGroup, claims);
        AddClaimIfPresent("environment", context.Environment, claims);
        AddClaimIfPresent("type", context.ContextType, claims);

        if (context.TypeOfExecution == ExecutionType.Runbook)
            AddClaimIfPresent("runbook", context.Runbook, claims);

        if (context is IAccountOpenIdConnectContext accountContext)
            AddClaimIfPresent("account", accountContext.Account, claims);

        if (context is IFeedOpenIdConnectContext feedContext)
            AddClaimIfPresent("feed", feedContext.Feed, claims);

        return claims;
    }

    static void AddClaimIfPresent(string key, string? value, Dictionary<string, object> claims)
    {
        if (value is null)
            return;

        // Dictionary.Add would throw on a repeated key, but each key is added at most once per
        // Generate call.
        claims.Add($"https://vendor.example/claims/{key}", value);
    }

    /// <summary>
    /// A null resource and a null slug both become null here, so either case skips the claim.
    /// </summary>
    static void AddClaimIfPresent(string key, IHaveSlug? slug, Dictionary<string, object> claims)
    {
        AddClaimIfPresent(key, slug?.Slug, claims);
    }
}
