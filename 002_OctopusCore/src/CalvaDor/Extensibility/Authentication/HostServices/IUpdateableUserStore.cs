using Octopus.Data.Storage.User;

namespace CalvaDor.Extensibility.Authentication.HostServices;

/// <summary>
/// The user store that extensions may write through; its look-ups are the plain store's.
/// </summary>
public interface IUpdateableUserStore : IUserStore
{
}
