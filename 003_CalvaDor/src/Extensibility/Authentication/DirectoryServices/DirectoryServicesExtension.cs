// Stand-in for the Active Directory sign-in extension (a sign-in service, which is not rebuilt): a plain Autofac module that registers nothing, so the server runs without it.
using Autofac;

namespace CalvaDor.Extensibility.Authentication.DirectoryServices;

/// <summary>Registers nothing; the server passes whether the feature toggle has it enabled.</summary>
public class DirectoryServicesExtension : Module
{
    readonly bool isEnabled;

    public DirectoryServicesExtension(bool isEnabled)
    {
        this.isEnabled = isEnabled;
    }
}
