/*
 * Base message for controller-start activities, adding an Arguments string to the activity
 * message.
 */
using Octopus.Shared.Activities;

namespace CalvaDor.Tasks
{
    public abstract class StartControllerMessage : ActivityMessage
    {
        public string Arguments { get; set; }
    }
}
