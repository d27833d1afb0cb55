/*
 * Reply to GetScheduledJobsStatusRequest wrapping a required SchedulerStatusResource. The public
 * constructor sets it, while the protected one leaves it unset.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ScheduledJobs.MessageContracts
{
    [MessageContract]
    public class GetScheduledJobsStatusResponse
    {
        protected GetScheduledJobsStatusResponse()
        {
        }

        public GetScheduledJobsStatusResponse(SchedulerStatusResource resource)
        {
            Resource = resource;
        }

        [Required]
        public SchedulerStatusResource Resource { get; set; }
    }
}
