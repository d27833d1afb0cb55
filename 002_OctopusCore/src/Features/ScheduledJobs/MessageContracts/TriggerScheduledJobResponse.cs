/*
 * Reply to TriggerScheduledJobCommand carrying a required message string, set by the public
 * constructor.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ScheduledJobs.MessageContracts
{
    [MessageContract]
    public class TriggerScheduledJobResponse
    {
        protected TriggerScheduledJobResponse()
        {

        }

        public TriggerScheduledJobResponse(string message)
        {
            Message = message;
        }

        [Required]
        public string Message { get; set; }
    }
}
