using System.Security.Principal;
using Octopus.Data.Model.User;
using CalvaDor.Extensibility.Results;

namespace CalvaDor.Extensibility.Authentication.Extensions;

/// <summary>
/// An authentication provider that can find, or create on first use, the user behind a principal
/// that an external sign-in has already established on the request.
/// </summary>
public interface ISupportsAutoUserCreationFromPrincipal
{
    /// <summary>
    /// A success carries the user; a failure means this provider does not know the principal.
    /// </summary>
    IResultFromExtension<IUser> GetOrCreateUser(IPrincipal principal, CancellationToken cancellationToken);
}
