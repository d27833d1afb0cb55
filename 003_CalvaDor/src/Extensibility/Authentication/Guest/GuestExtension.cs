// Stand-in for the guest sign-in extension (a sign-in service, which is not rebuilt): a plain Autofac module that registers nothing, so the server runs without it.
using Autofac;

namespace CalvaDor.Extensibility.Authentication.Guest;

/// <summary>Registers nothing.</summary>
public class GuestExtension : Module
{
}
