/*
 * Request for one scheduled job's raw log, with the job named in the required Name property. It is
 * answered with a GetScheduledJobRawLogsResponse.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ScheduledJobs.MessageContracts
{
    [MessageContract]
    public class GetScheduledJobRawLogsRequest : IRequest<GetScheduledJobRawLogsRequest, GetScheduledJobRawLogsResponse>,
        ISystemScoped
    {
        protected GetScheduledJobRawLogsRequest()
        {
        }

        public GetScheduledJobRawLogsRequest(string name)
        {
            Name = name;
        }

        [Required]
        public string Name { get; set; }
    }
}
