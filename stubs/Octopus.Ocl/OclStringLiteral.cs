// Stand-in for the Octopus.Ocl library (outside code that no registry here serves): written from this program's calls.
namespace Octopus.Ocl;

/// <summary>
/// How a string is written: between quotes on one line, or as a heredoc.
/// </summary>
public enum OclStringLiteralFormat
{
    SingleLineQuote,
    /// <summary><c>&lt;&lt;TAG</c>: the lines are kept exactly, the closing tag stands at the start of a line.</summary>
    Heredoc,
    /// <summary><c>&lt;&lt;-TAG</c>: the lines are indented with the file and the common indentation is removed on reading.</summary>
    IndentedHeredoc
}

/// <summary>
/// A string value together with the form it is written in. An attribute may hold one in place of a
/// plain string to choose the form.
/// </summary>
public class OclStringLiteral
{
    public OclStringLiteral(string value, OclStringLiteralFormat format)
    {
        Value = value;
        Format = format;
    }

    public string Value { get; }

    public OclStringLiteralFormat Format { get; }

    /// <summary>
    /// The form follows from the text: one line goes between quotes; several lines go into a heredoc,
    /// indented unless every line starts with white space (which indentation removal would lose).
    /// </summary>
    public static OclStringLiteral Create(string value)
    {
        if (!value.Contains('\n'))
            return new OclStringLiteral(value, OclStringLiteralFormat.SingleLineQuote);

        var lines = value.Split('\n');
        var everyLineIndented = lines.Where(l => l.Trim().Length > 0).All(l => char.IsWhiteSpace(l[0]));
        return new OclStringLiteral(value, everyLineIndented ? OclStringLiteralFormat.Heredoc : OclStringLiteralFormat.IndentedHeredoc);
    }

    public override string ToString() => Value;
}
