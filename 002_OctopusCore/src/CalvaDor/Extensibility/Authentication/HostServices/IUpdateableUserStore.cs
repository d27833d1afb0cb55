using Octopus.Data;
using Octopus.Data.Model.User;
using Octopus.Data.Storage.User;

namespace CalvaDor.Extensibility.Authentication.HostServices;

/// <summary>
/// The user store that extensions may write through; its look-ups are the plain store's.
/// </summary>
public interface IUpdateableUserStore : IUserStore
{
    /// <summary>
    /// Creates a user. With allowExistingUser, a user that already has the username is the result
    /// instead of a failure.
    /// </summary>
    Task<IResult<IUser>> CreateAsync(string username,
        string displayName,
        string emailAddress,
        CancellationToken cancellationToken,
        ProviderUserGroups? providerGroups = null,
        IEnumerable<Identity>? identities = null,
        ApiKeyDescriptor? apiKeyDescriptor = null,
        bool isService = false,
        bool allowExistingUser = false,
        string? password = null,
        Guid? identificationToken = null,
        OidcIdentityDescriptor? oidcIdentity = null);
}
