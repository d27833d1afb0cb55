/*
 * Command naming one scheduled job in the required Task property, answered with a
 * TriggerScheduledJobResponse. Unlike in the enable and disable commands, the name cannot be
 * omitted.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ScheduledJobs.MessageContracts
{
    [MessageContract]
    public class TriggerScheduledJobCommand : ICommand<TriggerScheduledJobCommand, TriggerScheduledJobResponse>,
        ISystemScoped
    {
        protected TriggerScheduledJobCommand()
        {

        }

        public TriggerScheduledJobCommand(string task)
        {
            Task = task;
        }

        [Required]
        public string Task { get; set; }
    }
}
