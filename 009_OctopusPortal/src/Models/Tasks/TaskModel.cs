/*
 * Shapes a task for display and JSON, copying its id, text and timings and adding preformatted
 * Duration, Completed and ErrorMessage strings. TaskModelBuilder fills every property except
 * LogFileAttachmentSize, which it leaves at 0.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Octopus.Core.Extensions;
using Octopus.Core.Model;
using Octopus.Portal.Infrastructure.Extensions;

namespace Octopus.Portal.Models.Tasks
{
    public class TaskModel
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string Arguments { get; set; }

        public string Description { get; set; }

        public string ErrorMessage { get; set; }

        public DateTimeOffset QueueTime { get; set; }

        public DateTimeOffset? LastUpdatedTime { get; set; }

        public DateTimeOffset? CompletedTime { get; set; }

        /// <summary>
        /// State is serialised as its enum name rather than its number.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public TaskState State { get; set; }

        public long LogFileAttachmentSize { get; set; }

        public string Duration { get; set; }

        public string Completed { get; set; }

        /// <summary>
        /// Any state other than Queued and Executing counts as completed, so TimedOut also reports
        /// true.
        /// </summary>
        public bool IsCompleted
        {
            get
            {
                return State != TaskState.Queued && State != TaskState.Executing;
            }
        }
    }

    public class TaskModelBuilder
    {
        public TaskModel CreateFrom(Octopus.Core.Model.Task task)
        {
            return new TaskModel {
                Id = task.Id,
                Name = task.Name,
                Arguments = task.Arguments,
                Description = task.Description,
                QueueTime = task.QueueTime,
                LastUpdatedTime = task.LastUpdatedTime,
                CompletedTime = task.CompletedTime,
                State = task.State,
                Duration = task.Duration.FriendlyTime(),
                ErrorMessage = (task.ErrorMessage ?? String.Empty).Trim().FirstLineTrimmedTo(1000),
                Completed =
                    (task.CompletedTime.HasValue)
                        ? task.CompletedTime.Value.ToLocalTime().LocalDateTime.NormalFormatDateAndTime()
                        : ((task.State == TaskState.TimedOut)
                            ? "Timed out"
                            : task.State + "...")
            };
        }
    }
}
