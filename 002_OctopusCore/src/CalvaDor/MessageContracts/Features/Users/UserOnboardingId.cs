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
