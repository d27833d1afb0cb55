/*
 * Exception for a denied action that builds a user-facing message from the missing permissions and
 * keeps any extra guidance separately in HelpText. Both permission constructors funnel into the
 * message constructor.
 */
using System;
using System.Linq;
using Octopus.Core.Resources;

namespace Octopus.Core.Security.Permissions
{
    public class OctopusSecurityException : Exception
    {
        public OctopusSecurityException(Permission permission, params string[] helpTexts)
            : this(new[] {permission}, helpTexts)
        {
        }

        /// <summary>
        /// With permissions A and B the message ends "Missing permissions: A,B". With one
        /// permission it is singular, and an empty array gives the singular form with nothing
        /// listed.
        /// </summary>
        public OctopusSecurityException(Permission[] permissions, params string[] helpTexts)
            : this(
                "You do not have permission to perform this action. Please contact your Octopus administrator. Missing permission" + Form(permissions) + ": " +
                Join(permissions), helpTexts)
        {
        }

        public OctopusSecurityException(string message, params string[] helpTexts)
            : base(message)
        {
            // Null and empty help texts are dropped before joining with newlines, so HelpText is
            // empty when none were given.
            HelpText = string.Join(Environment.NewLine, helpTexts.Where(ht => !string.IsNullOrEmpty(ht)));
        }

        public string HelpText { get; set; }

        static string Join(Permission[] permissions)
        {
            return string.Join(",", permissions);
        }

        static string Form(Permission[] permissions)
        {
            return permissions.Length > 1 ? "s" : "";
        }
    }
}
