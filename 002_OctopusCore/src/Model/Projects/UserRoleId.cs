/*
 * A case-insensitive string identifier for user roles, plus a string extension that wraps a value
 * in it.
 */
using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace Octopus.Core.Model.Projects
{
    public class UserRoleId : CaseInsensitiveStringTinyType
    {
        public UserRoleId(string value) : base(value)
        {
        }
    }

    public static class UserRoleIdExtensionMethods
    {
        /// <summary>Converts this string to a UserRoleId.</summary>
        [return: NotNullIfNotNull("value")]
        public static UserRoleId? ToUserRoleId(this string? value)
        {
            // Null, empty or whitespace-only strings give null rather than an id.
            if (string.IsNullOrWhiteSpace(value))
                return null;
            return new UserRoleId(value);
        }
    }
}
