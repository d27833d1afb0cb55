// Stand-in for the Octopus.Data library (outside code that no registry here serves): written from this program's calls.
namespace Octopus.Data;

/// <summary>The outcome of an operation that can fail without throwing: a success or a failure with messages.</summary>
public interface IResult
{
}

public interface IResult<out T> : IResult
{
}

public interface ISuccessResult : IResult
{
}

public interface ISuccessResult<out T> : IResult<T>, ISuccessResult
{
    T Value { get; }
}

public interface IFailureResult : IResult
{
    string[] Errors { get; }

    /// <summary>The errors joined into one line each.</summary>
    string ErrorString { get; }
}

public interface IFailureResult<out T> : IResult<T>, IFailureResult
{
}

/// <summary>A success that carries warnings to show.</summary>
public interface IWarningResult : ISuccessResult
{
    string[] Warnings { get; }
    string WarningString { get; }
}

/// <summary>Builds results that carry no value, and successes whose value type is inferred.</summary>
public class Result : IResult
{
    protected Result()
    {
    }

    public static IResult Success() => new SuccessResult();

    public static IResult<T> Success<T>(T value) => new SuccessResult<T>(value);

    public static IResult Failed(params string[] errors) => new FailureResult(errors);

    public static IResult Failed(IEnumerable<string> errors) => new FailureResult(errors);

    public static IResult SuccessWithWarning(params string[] warnings) => new WarningResult(warnings);

    sealed class SuccessResult : ISuccessResult
    {
    }

    sealed class WarningResult : IWarningResult
    {
        public WarningResult(IEnumerable<string> warnings) => Warnings = warnings.ToArray();
        public string[] Warnings { get; }
        public string WarningString => string.Join(Environment.NewLine, Warnings);
    }
}

/// <summary>Builds results that carry a value of type <typeparamref name="T"/> on success.</summary>
public static class Result<T>
{
    public static IResult<T> Success(T value) => new SuccessResult<T>(value);

    public static IResult<T> Failed(params string[] errors) => new FailureResult<T>(errors);

    public static IResult<T> Failed(IEnumerable<string> errors) => new FailureResult<T>(errors);
}

sealed class SuccessResult<T> : ISuccessResult<T>
{
    public SuccessResult(T value) => Value = value;
    public T Value { get; }
}

/// <summary>A failure; subclasses add what the caller needs to know about it.</summary>
public class FailureResult : IFailureResult
{
    public FailureResult(params string[] errors) : this((IEnumerable<string>)errors)
    {
    }

    public FailureResult(IEnumerable<string> errors)
    {
        Errors = (errors ?? Enumerable.Empty<string>()).ToArray();
    }

    public string[] Errors { get; }

    public string ErrorString => string.Join(Environment.NewLine, Errors);

    public override string ToString() => ErrorString;
}

public class FailureResult<T> : FailureResult, IFailureResult<T>
{
    public FailureResult(params string[] errors) : base(errors)
    {
    }

    public FailureResult(IEnumerable<string> errors) : base(errors)
    {
    }
}

/// <summary>
/// Wraps a result so that a named result type (a token result, a load result) can be handed around
/// and asked whether it succeeded.
/// </summary>
public abstract class SuccessOrFailureResult<T> : IResult<T>
{
    readonly IResult<T> result;

    protected SuccessOrFailureResult(IResult<T> result)
    {
        this.result = result ?? throw new ArgumentNullException(nameof(result));
    }

    public bool IsSuccess => result is ISuccessResult;

    public bool IsFailure => !IsSuccess;

    /// <summary>The value of a success; reading it from a failure throws.</summary>
    public T Value => result is ISuccessResult<T> success
        ? success.Value
        : throw new InvalidOperationException("The result is a failure and has no value: " + ErrorString);

    public string[] Errors => result is IFailureResult failure ? failure.Errors : Array.Empty<string>();

    public string ErrorString => result is IFailureResult failure ? failure.ErrorString : string.Empty;

    public IResult<T> Result => result;
}

public static class ResultExtensionMethods
{
    public static IResult<T> AsSuccessResult<T>(this T value) => new SuccessResult<T>(value);
}
