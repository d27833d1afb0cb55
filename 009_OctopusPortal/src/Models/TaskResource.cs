/*
 * Turns a stored Task into its API form, adding display text for duration and completion, a
 * shortened error message and links to the task's API route, web page and log output. State is
 * serialized as its name rather than a number, and HasBeenPickedUpByProcessor stays server-side.
 */
using System;
using Octopus.Core.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Octopus.Portal.Models
{
    public class TaskResource : IResource
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public string ErrorMessage { get; set; }

        public string Arguments { get; set; }

        [JsonConverter(typeof(StringEnumConverter))]
        public TaskState State { get; set; }

        public long LogFileAttachmentSize { get; set; }

        public string Duration { get; set; }

        public string Completed { get; set; }

        public DateTimeOffset QueueTime { get; set; }

        public DateTimeOffset? LastUpdatedTime { get; set; }

        public DateTimeOffset? CompletedTime { get; set; }

        public LinkCollection Links { get; set; }
        
        /// <summary>
        /// True when the task's processor id is anything other than the empty Guid; left out of
        /// JSON.
        /// </summary>
        [JsonIgnore]
        public bool HasBeenPickedUpByProcessor { get; set; }

        /// <summary>
        /// Failed and timed-out states count as completed; Queued, Executing and
        /// Cancelling do not.
        /// </summary>
        public bool IsCompleted
        {
            get { return State != TaskState.Queued && State != TaskState.Cancelling && State != TaskState.Executing; }
        }

        public static TaskResource CreateFrom(Task task)
        {
            var resource = new TaskResource();
            resource.Id = task.Id;
            resource.Name = task.Name;
            resource.Description = task.Description;
            resource.Arguments = task.Arguments;
            // A null error message becomes empty so Trim cannot fail, then FirstLineTrimmedTo is
            // applied with a limit of 1000.
            resource.ErrorMessage = (task.ErrorMessage ?? System.String.Empty).Trim().FirstLineTrimmedTo(1000);
            resource.Duration = task.Duration.FriendlyTime();
            // Falls back to the queue time when the task has no update time, then keeps the UTC
            // instant, so the stored value has a zero offset.
            resource.LastUpdatedTime = (task.LastUpdatedTime ?? task.QueueTime).UtcDateTime;
            resource.QueueTime = task.QueueTime;
            resource.CompletedTime = task.CompletedTime;
            // Completed text is the formatted completion time when there is one, else "Timed out"
            // for a timed-out task, else the state name plus an ellipsis, for example
            // "Executing...".
            resource.Completed = task.CompletedTime.HasValue
                ? task.CompletedTime.NormalFormatDateAndTime()
                : task.State == TaskState.TimedOut
                ? "Timed out"
                : task.State.ToString() + "...";
            resource.State = task.State;
            resource.LogFileAttachmentSize = task.LogFileAttachmentSize;
            resource.HasBeenPickedUpByProcessor = task.ProcessorId != Guid.Empty;
            resource.Links = new LinkCollection(Shared.Web.Routes.Api.Tasks.Get(task.Id));
            resource.Links.Add("Web", Shared.Web.Routes.Web.Tasks.Show(task.Id));
            resource.Links.Add("LogFileAttachment", Shared.Web.Routes.Web.Tasks.Output(task.Id));
            resource.Links.Add("LogFileAttachmentAsText", Shared.Web.Routes.Web.Tasks.OutputAsText(task.Id));

            return resource;
        }
    }
}
