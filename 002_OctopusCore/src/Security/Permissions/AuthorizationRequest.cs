/*
 * Describes one permission check inside a space partition: a permission plus a condition on what a
 * grant must cover for each of four scope types (projects, project groups, environments, tenants).
 * The constructor validates the request against the scope types the permission uses, so a request
 * that is not consistent is never constructed. IsAuthorized then fetches the partition's
 * restricted grants for the permission. It allows the request when any single grant satisfies all
 * four scope conditions, and otherwise returns a denial whose help text is built lazily.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Authentication.HostServices;


namespace Octopus.Core.Security.Permissions
{
    public class AuthorizationRequest
    {
        private readonly Permission permission;
        /// <summary>
        /// A scope is UnrelatedToThisPermission exactly when the permission does not use that scope
        /// type; ValidateRequest enforces this pairing.
        /// </summary>
        private readonly AuthorizationRequestForSpecificScope<Project> projectScope;
        private readonly AuthorizationRequestForSpecificScope<ProjectGroup> projectGroupScope;
        private readonly AuthorizationRequestForSpecificScope<StaticDeploymentEnvironment> environmentScope;
        private readonly AuthorizationRequestForSpecificScope<Tenant> tenantScope;

        public AuthorizationRequest(IPermissionScopes permissionScopes, Permission permission, AuthorizationRequestForSpecificScope<Project> projectScope, AuthorizationRequestForSpecificScope<ProjectGroup> projectGroupScope, AuthorizationRequestForSpecificScope<StaticDeploymentEnvironment> environmentScope, AuthorizationRequestForSpecificScope<Tenant> tenantScope)
        {
            this.permission = permission;
            this.projectScope = projectScope;
            this.projectGroupScope = projectGroupScope;
            this.environmentScope = environmentScope;
            this.tenantScope = tenantScope;
            // Runs after the fields are assigned because validation reads the scopes; an invalid
            // request throws here and never finishes construction.
            ValidateRequest(permissionScopes);
        }

        private void ValidateRequest(IPermissionScopes permissionScopes)
        {
            // Permissions that cannot apply at space level are rejected before any scope checking,
            // because this request is evaluated against a space partition.
            if (!this.permission.CanApplyAtSpaceLevel())
                throw new Exception($"Attempted to check that the principal has the system permission {permission:G} within a space partition");

            // A set makes the Contains checks in ValidationResult.Create direct lookups.
            var scopesRequiredByPermission = permissionScopes.GetScopeTypesFor(permission).ToHashSet();

            // A scope counts as provided whenever it is not DoesNotApply, including CanBeAnything.
            var validationResults = new[]
            {
                ValidationResult.Create(scopesRequiredByPermission, PermissionScopeType.Projects, projectScope.DoesNotApply),
                ValidationResult.Create(scopesRequiredByPermission, PermissionScopeType.ProjectGroups, projectGroupScope.DoesNotApply),
                ValidationResult.Create(scopesRequiredByPermission, PermissionScopeType.Environments, environmentScope.DoesNotApply),
                ValidationResult.Create(scopesRequiredByPermission, PermissionScopeType.Tenants, tenantScope.DoesNotApply)
            };

            var requiredScopesNotProvided = validationResults
                .Where(r => r.ScopeIsRequiredButNotProvided)
                .ToArray();

            var unrelatedScopesWhichHaveBeenProvided = validationResults
                .Where(r => r.ScopeIsProvidedButNotRequired)
                .ToArray();

            // Missing scopes are reported before unrelated ones, so a request with both problems
            // reports only the missing ones. Example: a permission needing Projects and
            // Environments, with environmentScope left unrelated, throws naming environments.
            if (requiredScopesNotProvided.Any())
            {
                throw new RequiredPermissionScopeNotProvidedException(permission, requiredScopesNotProvided.Select(s => s.ScopeType).Select(GetNameOfScope).ToList());
            }

            if (unrelatedScopesWhichHaveBeenProvided.Any())
            {
                throw new UnrelatedPermissionScopeProvidedException(permission, unrelatedScopesWhichHaveBeenProvided.Select(s => s.ScopeType).Select(GetNameOfScope).ToList());
            }
        }

        static string GetNameOfScope(PermissionScopeType scopeType)
        {
            switch (scopeType)
            {
                case PermissionScopeType.Projects:
                    return "projects";
                case PermissionScopeType.ProjectGroups:
                    return "project groups";
                case PermissionScopeType.Tenants:
                    return "tenants";
                case PermissionScopeType.Environments:
                    return "environments";
                default:
                    throw new ArgumentOutOfRangeException(nameof(scopeType), scopeType, null);
            }
        }

        public AuthorizationResult IsAuthorized(ISpacePartitionPermissionSet permissionSet)
        {
            var grants = permissionSet.GetRestrictionsFor(permission).ToArray();

            // Grants are alternatives: one grant that covers every scope is enough, even if the
            // other grants do not.
            if (grants.Any(SupportsRestrictions))
            {
                return new AuthorizationResult(true, null);
            }

            // The help string is only built if the caller reads it, which avoids the description
            // lookup and string building otherwise.
            var permissionHelp = new Lazy<string>(() => GetPermissionHelp(grants));

            return new AuthorizationResult(false, permissionHelp);
        }

        string GetPermissionHelp(IEnumerable<RestrictedGrant> grants)
        {
            var help = new StringBuilder();

            var permissionDescription = PermissionInfo.GetDescription(permission);
            // Lowercases the first character so the description reads inside a sentence; for
            // example "Edit items" becomes "edit items".
            var firstLetter = char.ToLowerInvariant(permissionDescription[0]);
            permissionDescription = $"{firstLetter}{permissionDescription.Substring(1)}";

            help.AppendFormat("This action requires permission to {0}.", permissionDescription);

            // Separates "grants exist but none fits this request's scopes" from "no grant at all",
            // so the message points at scope limits rather than a missing permission.
            help.Append(
                grants.Any()
                ? " At least one of your teams has this permission in a limited scope, but this doesn't cover " +
                  "the project or environment in question."
                : " None of your teams have this permission.");

            return help.ToString();
        }

        /// <summary>
        /// All four scopes must be authorized by the same grant; each grant is judged on its own,
        /// so scopes are never combined across grants.
        /// </summary>
        public bool SupportsRestrictions(RestrictedGrant grant)
        {
            var supportsRestriction = new[]
                {
                    projectScope.IsAuthorized(grant.GrantForProjects),
                    projectGroupScope.IsAuthorized(grant.GrantForProjectGroups),
                    environmentScope.IsAuthorized(grant.GrantForEnvironments),
                    tenantScope.IsAuthorized(grant.GrantForTenants)
                };

            return supportsRestriction.All(isAuthorized => isAuthorized);
        }

        /// <summary>
        /// Pairs whether the permission requires a scope type with whether the request provided it,
        /// exposing the two kinds of mismatch.
        /// </summary>
        class ValidationResult
        {
            readonly bool isScopeRequired;
            readonly bool isScopeProvided;

            ValidationResult(PermissionScopeType scopeType, bool isScopeRequired, bool isScopeProvided)
            {
                ScopeType = scopeType;
                this.isScopeRequired = isScopeRequired;
                this.isScopeProvided = isScopeProvided;
            }

            public PermissionScopeType ScopeType { get; }

            public bool ScopeIsRequiredButNotProvided => isScopeRequired && !isScopeProvided;

            public bool ScopeIsProvidedButNotRequired => isScopeProvided && !isScopeRequired;

            /// <summary>
            /// Takes the DoesNotApply flag and negates it, so callers can pass the scope property
            /// directly.
            /// </summary>
            public static ValidationResult Create(ISet<PermissionScopeType> requiredScopes, PermissionScopeType scopeType, bool scopeHasNotBeenProvided)
            {
                var isRequired = requiredScopes.Contains(scopeType);
                var isProvided = !scopeHasNotBeenProvided;

                return new ValidationResult(scopeType, isRequired, isProvided);
            }
        }
    }
}
