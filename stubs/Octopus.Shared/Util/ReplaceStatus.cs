// Stand-in for the Octopus.Shared library (outside code that no registry here serves): written from this program's calls.
namespace Octopus.Shared.Util;

/// <summary>
/// What became of one file or document that was written, imported or skipped. Each outcome is one
/// named instance (compared by reference, like an enum value) carrying the words that the export and
/// import summaries count it under.
/// </summary>
public sealed class ReplaceStatus
{
    ReplaceStatus(string description)
    {
        Description = description;
    }

    public string Description { get; }

    public static readonly ReplaceStatus Created = new("Created");
    public static readonly ReplaceStatus Updated = new("Updated");
    public static readonly ReplaceStatus Unchanged = new("Unchanged");
    public static readonly ReplaceStatus Error = new("Error");
    public static readonly ReplaceStatus MissingDependencies = new("Missing dependencies");
    public static readonly ReplaceStatus PropertyAdded = new("Property added");
    public static readonly ReplaceStatus PropertyDeleted = new("Property deleted");
    public static readonly ReplaceStatus PropertyUnchanged = new("Property unchanged");
    public static readonly ReplaceStatus PropertyUpdated = new("Property updated");
    public static readonly ReplaceStatus SkippedIncomplete = new("Skipped (incomplete)");
    public static readonly ReplaceStatus SkippedNoOverwrite = new("Skipped (no overwrite)");
    public static readonly ReplaceStatus SkippedNull = new("Skipped (null)");
    public static readonly ReplaceStatus SkippedTooOld = new("Skipped (too old)");

    public override string ToString() => Description;
}

/// <summary>How hard a delete tries: how many attempts, how long between them, and whether a last failure is thrown.</summary>
public sealed class DeletionOptions
{
    DeletionOptions(int retryAttempts, TimeSpan sleepBetweenAttempts, bool throwOnFailure)
    {
        RetryAttempts = retryAttempts;
        SleepBetweenAttempts = sleepBetweenAttempts;
        ThrowOnFailure = throwOnFailure;
    }

    public int RetryAttempts { get; }
    public TimeSpan SleepBetweenAttempts { get; }
    public bool ThrowOnFailure { get; }

    public static DeletionOptions TryThreeTimes { get; } = new(3, TimeSpan.FromMilliseconds(100), true);
    public static DeletionOptions TryThreeTimesIgnoreFailure { get; } = new(3, TimeSpan.FromMilliseconds(100), false);
}
