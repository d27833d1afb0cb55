using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Nevermore;
using Octopus.Core.Model.Users;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using CalvaDor.Caching;

namespace CalvaDor.Permissions
{
    /// <summary>
    /// Builds the set of authorization requests to try for one permission check; the explicit
    /// request comes first, then one per tenant linked to the requested project.
    /// </summary>
    public class AuthorizationRequestProvider : IAuthorizationRequestProvider
    {
        private readonly IRelationalStore store;
        private readonly IOctopusCache cache;

        public AuthorizationRequestProvider(IRelationalStore store, IOctopusCache cache)
        {
            this.store = store;
            this.cache = cache;
        }

        public IEnumerable<AuthorizationRequest> GetForPermission(Permission permission, Team team, string[] explicitDocumentIds)
        {
            var explicitRequest = new AuthorizationRequest(explicitDocumentIds);
            // Always yielded first, so the explicit document ids are checked even when no tenant
            // expansion applies.
            yield return explicitRequest;

            if (CanExpandTenantsFromProject(permission, team, explicitRequest))
            {
                // make new permission requests for each tenant the team has access to AND each project we're requesting access to
                foreach (var tenantId in GetTenantIds(explicitRequest))
                {
                    // Each extra request pairs one tenant with the original ids, so a
                    // tenant-restricted team can match a project request through a tenant linked
                    // to that project.
                    yield return new AuthorizationRequest(new[] { tenantId }.Concat(explicitDocumentIds));
                }
            }
        }

        private IEnumerable<string> GetTenantIds(AuthorizationRequest explicitRequest)
        {
            // The tenant-project pairs are cached for five seconds, so links changed within that
            // window may not be seen yet.
            var tenantProjects = cache.GetOrAdd("TenantProjects", () =>
            {
                using (var transaction = store.BeginTransaction(RetriableOperation.Read, "AuthorizationRequestProvider"))
                {
                    return transaction.ExecuteReaderWithProjection(
                        "SELECT TenantId, ProjectId FROM TenantProject",
                        new CommandParameters(),
                        mapper => mapper.Read(reader => Tuple.Create((string)reader["TenantId"], (string)reader["ProjectId"]))).ToArray();
                }
            }, DateTimeOffset.UtcNow.AddSeconds(5));

            // Only called after CanExpandTenantsFromProject has confirmed a non-wildcard project
            // assertion, so the assertion is not null here.
            var projectId = explicitRequest.GetScopedAssertion("projects").DocumentId;
            return tenantProjects.Where(t => t.Item2.Equals(projectId)).Select(t => t.Item1);
        }

        static bool CanExpandTenantsFromProject(Permission permission, Team team, AuthorizationRequest explicitRequest)
        {
            // Permissions that require an explicit tenant scope are never expanded for a
            // tenant-restricted team; the caller must name the tenant.
            if (PermissionInfo.ExplicitTenantScopeRequired(permission) && team.TenantIds.Any()) return false;

            if (!team.TenantIds.Any()) return false; // user is not retricted to tenants so project doesn't matter

            // Expansion needs all four: the permission supports tenant restriction, a project is
            // named, no tenant is named, and the project is not a wildcard.
            return
                PermissionInfo.GetSupportedRestrictions(permission).Contains("tenants") && // Can they view in a tenant scope?
                explicitRequest.GetScopedAssertion("projects") != null && // are we requesting a permission in a project scope?
                explicitRequest.GetScopedAssertion("tenants") == null && // are they not requesting a permission in a tenanted scope?
                !explicitRequest.GetScopedAssertion("projects").IsWildcard; // is the request for a specific project and not wildcard?
        }
    }
}
