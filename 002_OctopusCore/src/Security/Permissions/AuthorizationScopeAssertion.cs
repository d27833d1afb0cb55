/*
 * Describes which documents of one scope type an authorization check covers. Passing no ids means
 * every document of that type; otherwise only the listed ids are covered.
 */
using System;

namespace Octopus.Core.Security.Permissions
{
    public class AuthorizationScopeAssertion
    {
        private readonly string[] documentIds;

        public AuthorizationScopeAssertion(PermissionScopeType scopeType, params string[] documentIds)
        {
            ScopeType = scopeType;
            IsWildcard = documentIds.Length == 0;
            this.documentIds = documentIds;
        }

        public PermissionScopeType ScopeType { get; }

        public bool IsWildcard { get; }

        /// <summary>
        /// Callers must test IsWildcard first, because reading this on a wildcard throws instead of
        /// returning an empty array.
        /// </summary>
        public string[] DocumentIds {
            get {
                if (IsWildcard) throw new InvalidOperationException("The scope is a wildcard");
                return documentIds;
            }
        }
    }
}
