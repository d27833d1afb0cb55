// Stand-in for the Okta sign-in extension (a sign-in service, which is not rebuilt): a plain Autofac module that registers nothing, so the server runs without it.
using Autofac;

namespace CalvaDor.Extensibility.Authentication.Okta;

/// <summary>Registers nothing.</summary>
public class OktaExtension : Module
{
}
