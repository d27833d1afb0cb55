// Stand-in for the IT service-management (ITSM) core integration (an outside service, which is not rebuilt): a plain Autofac module that registers nothing, so the server runs without it.
using Autofac;

namespace CalvaDor.Extensibility.ITSM.Core;

/// <summary>Registers nothing.</summary>
public class ItsmCoreModule : Module
{
}
