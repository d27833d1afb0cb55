// Stand-in for the OpenID Connect sign-in extension (a sign-in service, which is not rebuilt): a plain Autofac module that registers nothing, so the server runs without it.
using Autofac;

namespace CalvaDor.Extensibility.Authentication.OpenIDConnect.Common;

/// <summary>Registers nothing.</summary>
public class OpenIDConnectExtension : Module
{
}
