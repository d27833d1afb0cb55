/*
 * Command contract asking to enable scheduled jobs, answered with an EnableScheduledJobResponse.
 * Task is optional and may be null.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.ScheduledJobs.MessageContracts
{
    [MessageContract]
    public class EnableScheduledJobCommand : ICommand<EnableScheduledJobCommand, EnableScheduledJobResponse>,
        ISystemScoped
    {
        [Optional]
        public string? Task { get; set; }
    }
}
