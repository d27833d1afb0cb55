// Stand-in for the Octopus.Diagnostics library (outside code that no registry here serves): written from this program's calls.
namespace Octopus.Diagnostics;

/// <summary>What kind of failure an <see cref="ExceptionData"/> describes, which decides how it is printed.</summary>
public enum ExceptionDataType
{
    Unspecified,
    MultipleExceptions,
    UserCancellation,
    ControlledFailureException
}

/// <summary>
/// An error described by plain values (its kind, message, exception type name and stack trace) rather
/// than a live exception, e.g. one that came back from another process; <see cref="PrettyPrinter"/> prints it.
/// </summary>
public class ExceptionData
{
    public ExceptionData(
        ExceptionDataType type,
        string? message,
        string? exceptionTypeFullName,
        string? stackTrace,
        IReadOnlyDictionary<string, string>? data,
        ExceptionData? innerException,
        IReadOnlyList<ExceptionData>? innerExceptions)
    {
        Type = type;
        Message = message ?? string.Empty;
        ExceptionTypeFullName = exceptionTypeFullName;
        StackTrace = stackTrace;
        Data = data ?? new Dictionary<string, string>();
        InnerException = innerException;
        InnerExceptions = innerExceptions ?? Array.Empty<ExceptionData>();
    }

    public ExceptionDataType Type { get; }
    public string Message { get; }
    public string? ExceptionTypeFullName { get; }
    public string? StackTrace { get; }
    public IReadOnlyDictionary<string, string> Data { get; }
    public ExceptionData? InnerException { get; }
    public IReadOnlyList<ExceptionData> InnerExceptions { get; }
}

/// <summary>Prints an <see cref="ExceptionData"/> the way <see cref="ExceptionExtensions.PrettyPrint"/> prints an exception.</summary>
public static class PrettyPrinter
{
    public static string Print(ExceptionData exceptionData, bool printStackTrace)
    {
        var builder = new System.Text.StringBuilder();
        Append(builder, exceptionData, printStackTrace);
        return builder.ToString().TrimEnd();
    }

    static void Append(System.Text.StringBuilder builder, ExceptionData exceptionData, bool printStackTrace)
    {
        var current = exceptionData;
        var depth = 0;
        while (current != null)
        {
            if (depth > 0) builder.AppendLine("--Inner Exception--");
            builder.AppendLine(current.Message);
            foreach (var pair in current.Data)
                builder.Append(pair.Key).Append(": ").AppendLine(pair.Value);

            // A cancellation or a controlled failure is told by its message alone: its stack says nothing more.
            if (current.Type is ExceptionDataType.UserCancellation or ExceptionDataType.ControlledFailureException)
                break;

            // Several errors: each one is printed in full, one after the other.
            if (current.Type == ExceptionDataType.MultipleExceptions || current.InnerExceptions.Count > 1)
            {
                foreach (var inner in current.InnerExceptions)
                    Append(builder, inner, printStackTrace);
                break;
            }

            if (printStackTrace && !string.IsNullOrEmpty(current.StackTrace))
            {
                if (current.ExceptionTypeFullName != null)
                    builder.Append(current.ExceptionTypeFullName).AppendLine(":");
                builder.AppendLine(current.StackTrace);
            }

            current = current.InnerException;
            depth++;
        }
    }
}
