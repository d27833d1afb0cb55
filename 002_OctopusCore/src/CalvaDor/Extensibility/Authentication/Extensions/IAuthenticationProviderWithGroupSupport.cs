using CalvaDor.Extensibility.Authentication.Resources;

namespace CalvaDor.Extensibility.Authentication.Extensions;

/// <summary>
/// A sign-in provider whose external security groups can be looked up; it gives the element that
/// offers the lookup, or null when it offers none.
/// </summary>
public interface IAuthenticationProviderWithGroupSupport : IAuthenticationProvider
{
    AuthenticationProviderThatSupportsGroups? GetGroupLookupElement();
}
