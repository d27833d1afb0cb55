/*
 * Thrown when an authorization request supplies a scope that its permission does not use; the
 * message lists the offending scope names and asks for them to be removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Extensions;
using Octopus.Core.Resources;


namespace Octopus.Core.Security.Permissions
{
    class UnrelatedPermissionScopeProvidedException : Exception
    {
        public UnrelatedPermissionScopeProvidedException(Permission permission, List<string> scopeTypes)
            : base(GetMessage(permission, scopeTypes))
        {
        }

        static string GetMessage(Permission permission, List<string> scopeTypes)
        {
            // Any count other than one, such as two scopes, uses the plural wording with names
            // joined by EnglishAnd; exactly one uses the singular form.
            if (scopeTypes.Count != 1)
                return $"Attempted to constrain {permission:G} by the {StringExtensionMethods.EnglishAnd(scopeTypes)} scopes, but these scopes do not apply for this permission. These constraints should be removed.";

            return $"Attempted to constrain {permission:G} by the {scopeTypes.Single()} scope, but this scope does not apply for this permission. This constraint should be removed.";
        }
    }
}
