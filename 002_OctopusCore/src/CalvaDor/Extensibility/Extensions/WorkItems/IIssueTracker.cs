namespace CalvaDor.Extensibility.Extensions.WorkItems;

/// <summary>
/// An issue tracker the server can link work items to: its name, the parser that finds its work
/// items in commit messages, and whether it is turned on.
/// </summary>
public interface IIssueTracker
{
    string IssueTrackerName { get; }

    string CommentParser { get; }

    bool IsEnabled { get; }
}
