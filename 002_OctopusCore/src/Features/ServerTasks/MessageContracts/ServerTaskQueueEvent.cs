/*
 * Obsolete event that carries only the blocking thread type as a string, not a task Id;
 * ServerTaskQueuedEvent replaces it.
 */
using System;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ServerTasks.MessageContracts
{
    [Obsolete("Use ServerTaskQueuedEvent")]
    [MessageContract]
    public class ServerTaskQueueEvent : IEvent
    {
        public ServerTaskQueueEvent(string blockingThreadType)
        {
            BlockingThreadType = blockingThreadType;
        }

        [Required]
        public string BlockingThreadType { get; }
    }
}
