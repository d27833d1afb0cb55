using Octopus.Data;

namespace CalvaDor.Extensibility.Results;

/// <summary>
/// Builds the outcomes an extension answers with: a success carrying the value, a failure carrying
/// the reasons, or the failure of an extension that is turned off, which callers pass over.
/// </summary>
public static class ResultFromExtension<T>
{
    public static IResultFromExtension<T> Success(T value) => new SuccessResultFromExtension<T>(value);

    public static IResultFromExtension<T> Failed(params string[] errors) => new FailureResultFromExtension<T>(errors);

    public static IResultFromExtension<T> ExtensionDisabled() => new FailureResultFromDisabledExtension<T>();
}

public sealed class SuccessResultFromExtension<T> : IResultFromExtension<T>, ISuccessResult<T>
{
    public SuccessResultFromExtension(T value) => Value = value;

    public T Value { get; }
}

public class FailureResultFromExtension<T> : IResultFromExtension<T>, IFailureResult<T>
{
    public FailureResultFromExtension(IEnumerable<string> errors) => Errors = errors.ToArray();

    public string[] Errors { get; }

    public string ErrorString => string.Join(Environment.NewLine, Errors);
}

public sealed class FailureResultFromDisabledExtension<T> : FailureResultFromExtension<T>, IFailureResultFromDisabledExtension
{
    public FailureResultFromDisabledExtension() : base(["The extension is not enabled."])
    {
    }
}
