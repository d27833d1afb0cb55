/*
 * An event that carries free-text Notes about an environment edit.
 */
namespace Octopus.Core.Model.Events
{
    public class EnvironmentEditedEvent : Event
    {
        public string Notes { get; set; }
    }
}
