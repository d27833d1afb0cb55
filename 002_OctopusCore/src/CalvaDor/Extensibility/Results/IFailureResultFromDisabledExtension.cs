using Octopus.Data;

namespace CalvaDor.Extensibility.Results;

/// <summary>
/// The failure of an extension that is turned off: callers pass over it as if the extension were
/// not there, rather than report it.
/// </summary>
public interface IFailureResultFromDisabledExtension : IFailureResult
{
}
