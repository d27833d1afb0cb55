namespace CalvaDor.MessageContracts;

/// <summary>
/// A command whose changes are committed to a Git repository; its change description becomes the
/// commit message, and a blank one falls back to the command type's default.
/// </summary>
public interface ICommitCommand
{
    string? ChangeDescription { get; }
}
