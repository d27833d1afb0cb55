using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.Users;

/// <summary>
/// Holds the id of a user onboarding as a string, compared without regard to case.
/// </summary>
public class UserOnboardingId : CaseInsensitiveStringTinyType, IIdTinyType
{
    public UserOnboardingId(string value) : base(value)
    {
    }
}

public static class UserOnboardingIdExtensionMethods
{
    /// <summary>
    /// A null string gives a null id, so optional values convert without a guard at the call site.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static UserOnboardingId? ToUserOnboardingId(this string? value) => value == null ? null : new UserOnboardingId(value);
}
