namespace CalvaDor.Extensibility.Authentication.Extensions;

/// <summary>
/// A provider that can tell from a sign-in page's query string whether a sign-in through it was
/// started; null when it cannot tell.
/// </summary>
public interface ICanHandleLoginParameters
{
    string IdentityProviderName { get; }

    bool? WasExternalLoginInitiated(string encodedQueryString);
}
