using CalvaDor.Extensibility.Authentication.Resources.Identities;

namespace CalvaDor.Extensibility.Authentication.Extensions.Identities;

/// <summary>
/// A provider whose identities users carry; it describes what its identities hold.
/// </summary>
public interface IUseAuthenticationIdentities
{
    IdentityMetadataResource GetMetadata();
}
