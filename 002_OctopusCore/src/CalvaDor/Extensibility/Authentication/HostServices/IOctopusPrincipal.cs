using System.Security.Principal;

namespace CalvaDor.Extensibility.Authentication.HostServices;

/// <summary>
/// The user (or the purpose) on whose behalf the server acts, as extensions see it: who it is and
/// how it was established. It is its own identity.
/// </summary>
public interface IOctopusPrincipal : IIdentity
{
    string Id { get; }

    string Username { get; }

    string? DisplayName { get; }

    string? EmailAddress { get; }

    /// <summary>
    /// Changes whenever the user's sessions must stop being accepted.
    /// </summary>
    Guid IdentificationToken { get; }

    bool IsActive { get; }

    /// <summary>
    /// How the principal was established (the authentication source).
    /// </summary>
    string EstablishedWith { get; }
}
