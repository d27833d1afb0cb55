/*
 * Turns a page of stored tasks into a page of task resources and keeps the paging figures.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Portal.Models;
using Octopus.Portal.ViewModels.Shared;

namespace Octopus.Portal.ViewModels.Tasks
{
    public class TaskListModel 
    {
        public PagedResult<TaskResource> Tasks { get; private set; }

        public static TaskListModel CreateFrom(PagedResult<Core.Model.Task> tasks)
        {
            var tasksList = tasks.List.Select(t => TaskResource.CreateFrom(t)).ToList();

            // Skipped, page size and total carry over unchanged, so a page of 10 from 50 tasks
            // after skipping 20 still reports 20, 10 and 50.
            return new TaskListModel
            {
                Tasks = new PagedResult<TaskResource>(tasksList, tasks.Skipped, tasks.PageSize, tasks.Total)
            };
        }
    }
}
