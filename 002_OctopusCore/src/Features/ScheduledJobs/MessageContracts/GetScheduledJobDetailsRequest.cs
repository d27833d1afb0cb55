/*
 * Request for the details of one scheduled job, named in the required Name property. When not set,
 * Verbose stays false and Tail stays at int.MaxValue.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.ScheduledJobs.MessageContracts
{
    [MessageContract]
    public class GetScheduledJobDetailsRequest : IRequest<GetScheduledJobDetailsRequest, GetScheduledJobDetailsResponse>,
        ISystemScoped
    {
        protected GetScheduledJobDetailsRequest()
        {
        }

        public GetScheduledJobDetailsRequest(string name)
        {
            Name = name;
        }

        [Required]
        public string Name { get; set; }

        [Optional]
        public bool Verbose { get; set; }

        [Optional]
        public int Tail { get; set; } = int.MaxValue;
    }
}
