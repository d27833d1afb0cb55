/*
 * Carries a permission array together with optional project, environment and tenant ids, all set
 * once in the constructor and exposed through get-only properties.
 */
using System.Diagnostics.CodeAnalysis;
using Octopus.Core.Resources;

namespace CalvaDor.Web.Infrastructure.Security
{
    public class RulePermissions
    {
        public RulePermissions(string? projectId, string? environmentId, string? tenantId, Permission[] permissions)
        {
            ProjectId = projectId;
            EnvironmentId = environmentId;
            Permissions = permissions;
            TenantId = tenantId;
        }

        public string? ProjectId { get; }

        public string? EnvironmentId { get; }

        public string? TenantId { get; }

        public Permission[] Permissions { get; }
    }
}
