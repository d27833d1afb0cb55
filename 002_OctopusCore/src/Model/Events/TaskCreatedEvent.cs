/*
 * An event that carries free-text Notes about a newly created task.
 */
namespace Octopus.Core.Model.Events
{
    public class TaskCreatedEvent : Event
    {
        public string Notes { get; set; }
    }
}
