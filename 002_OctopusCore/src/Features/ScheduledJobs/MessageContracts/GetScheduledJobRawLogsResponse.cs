/*
 * Reply to GetScheduledJobRawLogsRequest holding the log as one required string, set by the public
 * constructor.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ScheduledJobs.MessageContracts
{
    [MessageContract]
    public class GetScheduledJobRawLogsResponse
    {
        protected GetScheduledJobRawLogsResponse()
        {
        }

        public GetScheduledJobRawLogsResponse(string log)
        {
            Log = log;
        }

        [Required]
        public string Log { get; set; }
    }
}
