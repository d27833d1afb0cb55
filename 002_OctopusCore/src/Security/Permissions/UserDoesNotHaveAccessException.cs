/*
 * Domain exception for a denied action, built from one or more missing permissions, a restriction
 * result, or a plain message. Every constructor chains to the message constructor, which joins the
 * non-empty help texts with newlines; the restriction constructor then overwrites HelpText with
 * the result's Help.
 */
using System;
using System.Linq;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Resources;

namespace Octopus.Core.Security.Permissions
{
    public class UserDoesNotHaveAccessException : DomainException
    {
        /// <summary>
        /// Stays empty unless the permission-array constructor runs.
        /// </summary>
        public Permission[] Permissions { get; } = Array.Empty<Permission>();

        public UserDoesNotHaveAccessException(Permission permission, params string[] helpTexts) : this(
            new[] { permission }, helpTexts)
        {
        }

        /// <summary>
        /// Example: two permissions A and B give "Missing permissions: A,B", while one gives
        /// "Missing permission: A" without the s.
        /// </summary>
        public UserDoesNotHaveAccessException(Permission[] permissions, params string[] helpTexts) : this(
            $"You do not have permission to perform this action. Please contact your Octopus administrator. Missing permission{Form(permissions)}: {Join(permissions)}", helpTexts)
        {
            Permissions = permissions;
        }

        public UserDoesNotHaveAccessException(RestrictionResult failedResult) : this(
            $"You do not have permission to perform this action. Please contact your Octopus administrator. {failedResult.Reason}")
        {
            HelpText = failedResult.Help;
        }

        public UserDoesNotHaveAccessException(string message, params string[] helpTexts) : base(message)
        {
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
