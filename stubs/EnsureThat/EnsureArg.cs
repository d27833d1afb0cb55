// Stand-in for the EnsureThat library (outside code that no registry here serves): written from this program's calls.
namespace EnsureThat;

/// <summary>
/// Argument guards: each returns the value it was given when the check passes and throws an
/// ArgumentException (ArgumentNullException for a null) naming the parameter when it fails.
/// </summary>
public static class EnsureArg
{
    public static T IsNotNull<T>(T value, string? paramName = null)
    {
        if (value is null)
            throw new ArgumentNullException(paramName ?? "value", "Value can not be null.");
        return value;
    }

    public static string IsNotNullOrEmpty(string? value, string? paramName = null)
    {
        IsNotNull(value, paramName);
        if (value!.Length == 0)
            throw new ArgumentException("Empty string is not allowed. Value must have at least one character.", paramName ?? "value");
        return value;
    }

    public static string IsNotNullOrWhiteSpace(string? value, string? paramName = null)
    {
        IsNotNull(value, paramName);
        if (string.IsNullOrWhiteSpace(value))
            throw new ArgumentException("The string can't be left empty, null or consist of only whitespaces.", paramName ?? "value");
        return value!;
    }

    public static bool IsTrue(bool value, string? paramName = null)
    {
        if (!value)
            throw new ArgumentException("Expected an expression that evaluates to true.", paramName ?? "value");
        return true;
    }
}
