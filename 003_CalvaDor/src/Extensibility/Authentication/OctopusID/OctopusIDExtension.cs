// Stand-in for the hosted-identity (OctopusID) sign-in extension (a sign-in service, which is not rebuilt): a plain Autofac module that registers nothing, so the server runs without it.
using Autofac;

namespace CalvaDor.Extensibility.Authentication.OctopusID;

/// <summary>Registers nothing.</summary>
public class OctopusIDExtension : Module
{
}
