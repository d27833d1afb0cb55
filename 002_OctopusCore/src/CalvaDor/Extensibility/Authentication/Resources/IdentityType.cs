namespace CalvaDor.Extensibility.Authentication.Resources;

/// <summary>
/// The kind of identity a sign-in provider deals in.
/// </summary>
public enum IdentityType
{
    Normal,
    UsernamePassword,
    Guest,
    ExternalSecurityGroup,
    ExternalRoleBasedAccessControl
}
