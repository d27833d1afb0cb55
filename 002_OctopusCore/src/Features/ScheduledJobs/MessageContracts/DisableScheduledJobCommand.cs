/*
 * Command contract asking to disable scheduled jobs, answered with a DisableScheduledJobResponse.
 * Task is optional and may be null.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.ScheduledJobs.MessageContracts
{
    [MessageContract]
    public class DisableScheduledJobCommand : ICommand<DisableScheduledJobCommand, DisableScheduledJobResponse>,
        ISystemScoped
    {
        [Optional]
        public string? Task { get; set; }
    }
}
