/*
 * Flattens a task into API form. Text fields are copied as they are, duration and state become
 * strings, and times are converted to UTC. A self link and a web link are added.
 */
using System;
using System.Web.Mvc;
using Octopus.Core;

namespace Octopus.Portal.Areas.Api.Models
{
    public class TaskResource : IResource
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public string Output { get; set; }

        public string Arguments { get; set; }

        public string State { get; set; }

        public string Duration { get; set; }

        public DateTime LastUpdatedTime { get; set; }

        public DateTime QueueTime { get; set; }

        public LinkCollection Links { get; set; }

        public static TaskResource CreateFrom(Core.Model.Task task, UrlHelper url)
        {
            var resource = new TaskResource();
            resource.Id = task.Id;
            resource.Name = task.Name;
            resource.Description = task.Description;
            resource.Output = task.Output;
            resource.Arguments = task.Arguments;
            resource.Duration = task.Duration.ToString();
            // A task with no LastUpdatedTime reports its queue time instead, so this field is
            // never left empty.
            resource.LastUpdatedTime = (task.LastUpdatedTime ?? task.QueueTime).UtcDateTime;
            resource.QueueTime = task.QueueTime.UtcDateTime;
            resource.State = task.State.ToString();
            resource.Links = new LinkCollection(url.Action("Get", "Tasks", new { id = task.Id, Target = "Api" }));
            // Casting null to string lets the anonymous object carry a null Target, so the Web
            // link is built without the Api value.
            resource.Links.Add("Web", url.Action("Show", "Tasks", new { id = task.Id, Target = (string)null }));
            return resource;
        }
    }
}
