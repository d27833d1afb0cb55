/*
 * Response that returns the array of server tasks started for a runbook run. It carries no
 * MessageContract attribute.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Features.Runbooks.CreateGitRunbooks;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.ServerTasks;

namespace Octopus.Core.Features.Runbooks.MessageContracts
{
    public class CreateRunbookRunResponseV1
    {
        protected CreateRunbookRunResponseV1()
        {
        }
        
        /// <summary>
        /// One RunRunbookServerTask per started task. The array is stored as passed.
        /// </summary>
        public CreateRunbookRunResponseV1(RunRunbookServerTask[] runbookRunServerTasks)
        {
            RunbookRunServerTasks = runbookRunServerTasks;
        }
        
        [Required]
        public RunRunbookServerTask[] RunbookRunServerTasks { get; set; }
    }
}
