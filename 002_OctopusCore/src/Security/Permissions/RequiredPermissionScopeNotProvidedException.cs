/*
 * Thrown when an authorization request leaves unrelated a scope type that its permission requires;
 * the message names the permission with the "G" enum format and joins the missing scope names.
 */
using System;
using System.Collections.Generic;
using Octopus.Core.Extensions;
using Octopus.Core.Resources;
using Octopus.Shared.Util;


namespace Octopus.Core.Security.Permissions
{
    class RequiredPermissionScopeNotProvidedException : Exception
    {
        public RequiredPermissionScopeNotProvidedException(Permission permission, List<string> scopeTypes)
            : base($"Attempted to perform a permissions query for {permission:G} but did not specify the required scope {"constraint".Plural(2)} for {Octopus.Core.Extensions.StringExtensionMethods.EnglishAnd(scopeTypes)}")
        {
        }
    }
}
