#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model.Users;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using CalvaDor.Extensibility.Authentication.HostServices;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Security.Restrictions
{
    public partial class RestrictionValidation
    {
        /// <summary>
        /// Asks the principal for the required permission over the record's scoped values, giving
        /// each scope the permission takes. With requireAny, one scoped value the principal holds
        /// the permission for is enough (the other scopes are asked for any value); otherwise every
        /// scoped value must be covered, and a scope the record carries no value for is asked for
        /// all values. A record with no scoped values at all is checked for the permission in any
        /// scope (requireAny) or in all scopes.
        /// </summary>
        AuthorizationResult CheckPermission(bool requireAny, ISpacePartitionPrincipal principal, IValidatePermission validatePermission, ScopedValue<IEnumerable<string>>[] multiValues, ScopedValue<string>[] singleValues)
        {
            var valuesByScope = GroupValuesByScope(singleValues, multiValues);

            return validatePermission.IsAuthorized(principal, permission =>
            {
                var scopeTypes = permissionScopes.GetScopeTypesFor(permission).Distinct().ToArray();
                if (!scopeTypes.Any())
                    return principal.When.UsingUnscopablePermission(permission).GetAuthorizationResult();

                if (!requireAny || DocumentIsUnscoped(valuesByScope))
                    return Ask(principal, permission, scopeTypes, t => valuesByScope.TryGetValue(t, out var values) ? values : null, requireAny);

                // Any one scoped value is enough: each is asked on its own, the other scopes for any value.
                var lastResult = new AuthorizationResult(false);
                foreach (var (scopeType, values) in valuesByScope.Where(s => scopeTypes.Contains(s.Key)))
                {
                    foreach (var value in values)
                    {
                        lastResult = Ask(principal, permission, scopeTypes, t => t == scopeType ? new[] { value } : null, true);
                        if (lastResult.IsAuthorized)
                            return lastResult;
                    }
                }

                return lastResult;
            });
        }

        static AuthorizationResult Ask(ISpacePartitionPrincipal principal, Permission permission, PermissionScopeType[] scopeTypes, Func<PermissionScopeType, string[]?> valuesFor, bool anyWhenNoValues)
        {
            PermissionsScopeQueryBuilder builder = principal.When.Using(permission);
            PermissionsQueryBuilderWithScope? scoped = null;
            foreach (var scopeType in scopeTypes)
            {
                var values = valuesFor(scopeType);
                scoped = Scope(scoped ?? builder, scopeType, values, anyWhenNoValues);
            }

            return scoped!.GetAuthorizationResult();
        }

        static PermissionsQueryBuilderWithScope Scope(PermissionsScopeQueryBuilder builder, PermissionScopeType scopeType, string[]? values, bool anyWhenNoValues)
        {
            var hasValues = values is { Length: > 0 };
            switch (scopeType)
            {
                case PermissionScopeType.Projects:
                    return hasValues ? builder.ForProjects(values!.Select(v => v.ToProjectId()).ToArray()) : anyWhenNoValues ? builder.ForAnyProject() : builder.ForAllProjects();
                case PermissionScopeType.ProjectGroups:
                    if (!hasValues)
                        return anyWhenNoValues ? builder.ForAnyProjectGroup() : builder.ForAllProjectGroups();
                    var result = builder.ForProjectGroup(values![0]);
                    foreach (var value in values.Skip(1))
                        result = result.ForProjectGroup(value);
                    return result;
                case PermissionScopeType.Environments:
                    return hasValues ? builder.ForEnvironments(values!.Select(v => v.ToDeploymentEnvironmentId()).ToArray()) : anyWhenNoValues ? builder.ForAnyEnvironment() : builder.ForAllEnvironments();
                case PermissionScopeType.Tenants:
                    return hasValues ? builder.ForTenants(values!.Select(v => v.ToTenantId()).ToArray()) : anyWhenNoValues ? builder.ForAnyTenant() : builder.ForAllTenants();
                default:
                    throw new ArgumentOutOfRangeException(nameof(scopeType), scopeType, null);
            }
        }
    }
}
