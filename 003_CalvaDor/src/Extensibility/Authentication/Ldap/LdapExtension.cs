// Stand-in for the LDAP sign-in extension (a sign-in service, which is not rebuilt): a plain Autofac module that registers nothing, so the server runs without it.
using Autofac;

namespace CalvaDor.Extensibility.Authentication.Ldap;

/// <summary>Registers nothing; the server passes whether the feature toggle has it enabled.</summary>
public class LdapExtension : Module
{
    readonly bool isEnabled;

    public LdapExtension(bool isEnabled)
    {
        this.isEnabled = isEnabled;
    }
}
