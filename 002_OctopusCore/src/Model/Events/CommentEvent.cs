/*
 * An event that carries free-text comment in Message.
 */
namespace Octopus.Core.Model.Events
{
    public class CommentEvent : Event
    {
        public string Message { get; set; }
    }
}
