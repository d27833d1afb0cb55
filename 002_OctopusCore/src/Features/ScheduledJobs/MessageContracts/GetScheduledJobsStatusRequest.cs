/*
 * Parameterless, system-scoped request for the scheduler's status, answered with a
 * GetScheduledJobsStatusResponse.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ScheduledJobs.MessageContracts
{
    [MessageContract]
    public class GetScheduledJobsStatusRequest : IRequest<GetScheduledJobsStatusRequest,
        GetScheduledJobsStatusResponse>, ISystemScoped
    {
    }
}
