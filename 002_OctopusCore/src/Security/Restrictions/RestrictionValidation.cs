/*
 * Checks a space principal's permission against scope values taken from a model, either when any
 * value is allowed or only when all are. Both public methods forward to CheckPermission with a
 * flag that is true for the any check and false for the all check, passing multi values ahead of
 * single values. Scope values can be grouped into one array per scope, and an empty grouping marks
 * the document as unscoped.
 */
#nullable enable
using System.Collections.Generic;
using System.Linq;
using Autofac;
using Octopus.Core.Diagnostics;
using Octopus.Core.Model.Users;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.Extensibility.Authentication.HostServices;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Security.Restrictions
{
    public partial class RestrictionValidation
    {
        readonly IPermissionScopes permissionScopes;


        public RestrictionValidation(IPermissionScopes permissionScopes)
        {
            this.permissionScopes = permissionScopes;
        }

        public AuthorizationResult ValidateModelForAny(ISpacePartitionPrincipal principal, IValidatePermission validatePermission, ScopedValue<string>[] singleValues, ScopedValue<IEnumerable<string>>[] multiValues)
        {
            return CheckPermissionWithAny(principal, validatePermission, singleValues, multiValues);
        }

        public AuthorizationResult ValidateModelForAll(ISpacePartitionPrincipal principal, IValidatePermission validatePermission, ScopedValue<string>[] singleValues, ScopedValue<IEnumerable<string>>[] multiValues)
        {
            return CheckPermission(false, principal, validatePermission, multiValues, singleValues);
        }

        AuthorizationResult CheckPermissionWithAny(ISpacePartitionPrincipal principal, IValidatePermission validatePermission, ScopedValue<string>[] unmodifiedSingleValues, ScopedValue<IEnumerable<string>>[] unmodifiedMultiValues)
        {
            return CheckPermission(true, principal, validatePermission, unmodifiedMultiValues, unmodifiedSingleValues);
        }

        /// <summary>
        /// True when grouping produced no scope at all, for example when both arrays are null or
        /// every entry was null.
        /// </summary>
        bool DocumentIsUnscoped(Dictionary<PermissionScopeType, string[]> valuesByScope) => !valuesByScope.Any();

        /// <summary>
        /// Each multi value is flattened into one ScopedValue per element, joined with the singles,
        /// stripped of nulls, deduplicated by value ignoring case and scope, and grouped. Example:
        /// multi Projects [P1, p1] plus single Environments E1 gives Projects [P1] and Environments
        /// [E1]. Null arrays count as empty, and a blank element in a multi value makes the
        /// ScopedValue constructor throw ArgumentException.
        /// </summary>
        Dictionary<PermissionScopeType, string[]> GroupValuesByScope(ScopedValue<string>[] singleValues, ScopedValue<IEnumerable<string>>[] multiValues)
        {
            return (multiValues ?? new ScopedValue<IEnumerable<string>>[0]).SelectMany(mv => mv.Value.Select(v => new ScopedValue<string>(mv.Scope, v)))
                                                         .Union(singleValues ?? new ScopedValue<string>[0])
                                                         .Where(v => v?.Value != null)
                                                         .Distinct(new SingleScopeValueComparer())
                                                         .ToLookup(v => v.Scope, v => v.Value)
                                                         .ToDictionary(g => g.Key, g => g.ToArray());
        }
    }
}
