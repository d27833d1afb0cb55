/*
 * A half-open span: Contains includes Start and excludes End.
 */
using NodaTime;

namespace Octopus.Core.Features.Insights.Data;

internal record InsightsInterval(LocalDate StartDate, Instant Start, Instant End)
{
    public bool Contains(Instant instant)
    {
        return instant >= Start && instant < End;
    }
}
