// Stand-in for the Octopus.Shared library (outside code that no registry here serves): written from this program's calls.
namespace Octopus.Shared.Internals.DiffMatchPatch;

/// <summary>What one piece of a text diff does to the first text.</summary>
public enum Operation
{
    DELETE,
    INSERT,
    EQUAL
}

/// <summary>One piece of a text diff: a run of text deleted, inserted or left as it was.</summary>
public class Diff
{
    public Diff(Operation operation, string text)
    {
        Operation = operation;
        Text = text;
    }

    public Operation Operation { get; set; }
    public string Text { get; set; }

    public override string ToString() => $"Diff({Operation},\"{Text}\")";
}

/// <summary>The text-diff engine the audit log renders its differences with (only its diff pieces are read here).</summary>
public class GoogleDiffMatchPatch
{
}
