using Octopus.Data;

namespace CalvaDor.Extensibility.Results;

/// <summary>
/// The outcome of asking an extension (an identity provider, an issue tracker) for something: a
/// success with the value, a failure, or a failure because the extension is turned off.
/// </summary>
public interface IResultFromExtension : IResult
{
}

public interface IResultFromExtension<out T> : IResult<T>, IResultFromExtension
{
}
