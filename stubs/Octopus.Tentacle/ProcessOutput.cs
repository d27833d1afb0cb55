// Stand-in for the agent's contract library (outside code that no registry here serves): written from this program's calls.
namespace Octopus.Tentacle.Contracts;

/// <summary>Which stream of a script's process a line of output came from.</summary>
public enum ProcessOutputSource
{
    StdOut,
    StdErr,
    Debug
}

/// <summary>One line of output from a script run on an agent, with where and when it was written.</summary>
public class ProcessOutput
{
    public ProcessOutput(ProcessOutputSource source, string text)
        : this(source, text, DateTimeOffset.UtcNow)
    {
    }

    public ProcessOutput(ProcessOutputSource source, string text, DateTimeOffset occurred)
    {
        Source = source;
        Text = text ?? string.Empty;
        Occurred = occurred;
    }

    public ProcessOutputSource Source { get; }
    public string Text { get; }
    public DateTimeOffset Occurred { get; }

    public override string ToString() => $"{Occurred:O} {Source} {Text}";
}
