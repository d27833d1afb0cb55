// Stand-in for the Octopus.FeatureToggles library (outside code that no registry here serves): written from this program's calls.
using NodaTime;

namespace Octopus.FeatureToggles;

/// <summary>
/// The removal dates toggles name: the end of a calendar quarter, i.e. the first instant (UTC) of
/// the quarter that follows it.
/// </summary>
public static class FeatureToggleSignificantDates
{
    public static Instant EndOfQ1(int year) => StartOfMonth(year, 4);
    public static Instant EndOfQ2(int year) => StartOfMonth(year, 7);
    public static Instant EndOfQ3(int year) => StartOfMonth(year, 10);
    public static Instant EndOfQ4(int year) => StartOfMonth(year + 1, 1);

    static Instant StartOfMonth(int year, int month)
        => new LocalDateTime(year, month, 1, 0, 0).InUtc().ToInstant();
}
