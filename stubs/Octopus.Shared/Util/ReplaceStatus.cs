// Stand-in for the Octopus.Shared library (outside code that no registry here serves): written from this program's calls.
namespace Octopus.Shared.Util;

/// <summary>What became of one file or document that was written, imported or skipped.</summary>
public enum ReplaceStatus
{
    Created,
    Updated,
    Unchanged,
    Error,
    MissingDependencies,
    PropertyAdded,
    PropertyDeleted,
    PropertyUnchanged,
    PropertyUpdated,
    SkippedIncomplete,
    SkippedNoOverwrite,
    SkippedNull,
    SkippedTooOld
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
