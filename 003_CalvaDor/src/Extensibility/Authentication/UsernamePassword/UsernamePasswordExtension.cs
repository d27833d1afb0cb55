// Stand-in for the username-and-password sign-in extension (a sign-in service, which is not rebuilt): a plain Autofac module that registers nothing, so the server runs without it.
using Autofac;

namespace CalvaDor.Extensibility.Authentication.UsernamePassword;

/// <summary>Registers nothing.</summary>
public class UsernamePasswordExtension : Module
{
}
