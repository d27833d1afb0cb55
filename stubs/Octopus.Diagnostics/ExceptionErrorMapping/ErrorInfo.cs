// Stand-in for the Octopus.Diagnostics library (outside code that no registry here serves): written from this program's calls.
using System.Collections;
using System.Text;
using System.Text.RegularExpressions;

namespace Octopus.Diagnostics.ExceptionErrorMapping;

/// <summary>What kind of failure an error is; the web API turns it into a status code.</summary>
public enum ErrorKind
{
    Internal,
    Error,
    UserError,
    UserCorrectable,
    BadRequest,
    Unauthorized,
    NotFound,
    Conflict,
    Timeout
}

/// <summary>Who may read an error's text: anyone, only the caller who caused it, or no one outside the server.</summary>
public enum ErrorSafety
{
    Safe,
    SafeForCallerEyesOnly,
    Unsafe
}

/// <summary>
/// An exception told in words for the person who sees it: the message, the individual errors, help
/// text and a help link, extra details, and whether the underlying exception goes to the console too.
/// </summary>
public class ErrorInfo
{
    const string DefaultRawErrorTitle = "There was a problem with your request.";
    static readonly Regex LinkPattern = new(@"https?://[^\s""'<>()\[\]]+", RegexOptions.Compiled);

    public ErrorInfo(string errorMessage, ErrorKind errorKind, ErrorSafety safety)
    {
        ErrorMessage = errorMessage;
        ErrorKind = errorKind;
        Safety = safety;
    }

    public string ErrorMessage { get; }
    public ErrorKind ErrorKind { get; }
    public ErrorSafety Safety { get; }

    public string[] Errors { get; set; } = Array.Empty<string>();
    public string? HelpText { get; set; }
    public string? HelpLink { get; set; }
    public string? FullException { get; set; }
    public object? Details { get; set; }

    /// <summary>False where the message says all there is to say, so the exception goes to the log file only.</summary>
    public bool LogUnderlyingExceptionToConsole { get; set; } = true;

    /// <summary>The web links written in the message, the errors and the help text (in that order, each once).</summary>
    public string[] ParsedHelpLinks
        => new[] { ErrorMessage }.Concat(Errors).Append(HelpText)
            .Where(text => !string.IsNullOrEmpty(text))
            .SelectMany(text => LinkPattern.Matches(text!).Select(m => m.Value.TrimEnd('.', ',', ';', ':')))
            .Distinct(StringComparer.Ordinal)
            .ToArray();

    /// <summary>
    /// An error made of a list of messages (validation failures, domain errors) and the raw details
    /// they came with (a dictionary of messages by property, an exception's data); the title, when
    /// given, is the message.
    /// </summary>
    public static ErrorInfo ParseRawError(object? raw, IEnumerable<object>? errors, ErrorKind errorKind, ErrorSafety safety, string? title = null)
    {
        return new ErrorInfo(string.IsNullOrWhiteSpace(title) ? DefaultRawErrorTitle : title, errorKind, safety)
        {
            Errors = (errors ?? Enumerable.Empty<object>())
                .Select(e => e?.ToString())
                .Where(e => !string.IsNullOrWhiteSpace(e))
                .Select(e => e!)
                .ToArray(),
            Details = raw is ICollection { Count: 0 } ? null : raw
        };
    }

    /// <summary>The message, then the help text and the help link, one to a line.</summary>
    public string ToDisplayString()
    {
        var text = new StringBuilder(ErrorMessage);
        foreach (var error in Errors.Where(e => e != ErrorMessage))
            text.AppendLine().Append(error);
        if (HelpText != null)
            text.AppendLine().Append(HelpText);
        if (HelpLink != null)
            text.AppendLine().Append("See: ").Append(HelpLink);
        return text.ToString();
    }

    public override string ToString() => ToDisplayString();
}
