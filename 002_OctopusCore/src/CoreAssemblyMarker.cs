namespace Octopus.Core;

/// <summary>
/// Marks the Octopus.Core assembly, so code can reach it through typeof(CoreAssemblyMarker).Assembly.
/// </summary>
public sealed class CoreAssemblyMarker
{
}
