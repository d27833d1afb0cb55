/*
 * Converts an optional string into a UserSessionId. Null, empty or whitespace-only input gives
 * null instead of an id, and any other input is passed to the constructor unchanged.
 */
using System.Diagnostics.CodeAnalysis;
using Octopus.CoreUtilities;

namespace Octopus.Core.Features.UserSessions.MessageContracts
{
    public static class UserSessionIdExtensionMethods
    {
        [return: NotNullIfNotNull(nameof(value))]
        public static UserSessionId? ToUserSessionId(this string? value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : new UserSessionId(value);
        }
    }
}
