// Stand-in for the generic OIDC sign-in extension (a sign-in service, which is not rebuilt): a plain Autofac module that registers nothing, so the server runs without it.
using Autofac;

namespace CalvaDor.Extensibility.Authentication.GenericOidc;

/// <summary>Registers nothing.</summary>
public class GenericOidcExtension : Module
{
}
