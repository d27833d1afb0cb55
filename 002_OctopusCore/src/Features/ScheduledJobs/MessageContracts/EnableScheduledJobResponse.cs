/*
 * Reply to EnableScheduledJobCommand carrying a required message string. The public constructor
 * sets the message, while the protected one leaves it unset.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ScheduledJobs.MessageContracts
{
    [MessageContract]
    public class EnableScheduledJobResponse
    {
        protected EnableScheduledJobResponse()
        {
        }

        public EnableScheduledJobResponse(string message)
        {
            Message = message;
        }

        [Required]
        public string Message { get; set; }
    }
}
