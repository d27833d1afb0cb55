/*
 * Contract that fetches events whose auto-ids lie between two nullable bounds, limited to the
 * categories passed in the trailing params array.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Octopus.Core.Model.Events;

namespace CalvaDor.ScheduledJobs.Jobs.AutoDeployments;

public interface IGetEventsBetweenAutoIdsQuery
{
    Task<IReadOnlyCollection<Event>> Execute(
        long? fromAutoId,
        long? toAutoId,
        CancellationToken cancellationToken,
        params EventCategory[] eventCategories
    );
}
