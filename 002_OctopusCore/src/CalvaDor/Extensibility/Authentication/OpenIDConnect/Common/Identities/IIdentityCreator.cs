using Octopus.Core.Resources;
using Octopus.Data.Model.User;

namespace CalvaDor.Extensibility.Authentication.OpenIDConnect.Common.Identities;

/// <summary>
/// Makes the identity a user pushed by the provider named ProviderName should carry.
/// </summary>
public interface IIdentityCreator
{
    string ProviderName { get; }

    Identity Create(UserResource user);
}
