/*
 * Reply to GetScheduledJobDetailsRequest wrapping a required ScheduledTaskDetailsResource. The
 * public constructor sets it, while the protected one leaves it unset.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ScheduledJobs.MessageContracts
{
    [MessageContract]
    public class GetScheduledJobDetailsResponse
    {
        protected GetScheduledJobDetailsResponse()
        {
        }

        public GetScheduledJobDetailsResponse(ScheduledTaskDetailsResource resource)
        {
            Resource = resource;
        }

        [Required]
        public ScheduledTaskDetailsResource Resource { get; set; }
    }
}
