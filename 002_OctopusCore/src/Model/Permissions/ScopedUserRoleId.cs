/*
 * Gives scoped user role ids a typed wrapper built on a prefixed numeric string base, plus a
 * string conversion helper.
 */
using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace Octopus.Core.Model.Permissions
{
    public class ScopedUserRoleId : PrefixedNumericStringTinyType
    {
        public ScopedUserRoleId(string value)
            : base(value, "ScopedUserRoles-")
        {
        }
    }

    public static class ScopedUserRoleIdExtensionMethods
    {
        [return: NotNullIfNotNull("value")]
        public static ScopedUserRoleId ToScopedUserRoleId(this string value)
        {
            // Null, empty or whitespace-only strings return null instead of reaching the
            // constructor.
            return string.IsNullOrWhiteSpace(value) ? null : new ScopedUserRoleId(value);
        }
    }
}
