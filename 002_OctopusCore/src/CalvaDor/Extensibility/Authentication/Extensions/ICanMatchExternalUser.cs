using Octopus.Data.Model.User;

namespace CalvaDor.Extensibility.Authentication.Extensions;

/// <summary>
/// A provider that can find a user of its directory by name and give the identity a server user
/// should carry for it; null when it finds none.
/// </summary>
public interface ICanMatchExternalUser
{
    Identity? Match(string name, CancellationToken cancellationToken);
}
