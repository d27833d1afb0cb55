/*
 * Holds the HTTP methods a guest user may use, checked by
 * GuestAccountAllowedMethodsAuthorizationHandler.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Authorization;

namespace CalvaDor.Web.Infrastructure.Security
{
    public class GuestAccountAllowedMethodsRequirement : IAuthorizationRequirement
    {
        readonly List<string> allowedMethods;

        public GuestAccountAllowedMethodsRequirement(IEnumerable<string> allowedMethods)
        {
            this.allowedMethods = new List<string>(allowedMethods);
        }

        public bool IsMethodAllowed(string method)
        {
            // Match is exact and case-sensitive, so "get" does not match "GET".
            return allowedMethods.Contains(method);
        }
    }
}
