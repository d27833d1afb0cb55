/*
 * Turns one page of Task entities into a page of TaskModel view models.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model;
using Octopus.Portal.Application;
using Octopus.Portal.Models.Shared;

namespace Octopus.Portal.Models.Tasks
{
    public class TaskListModel
    {
        public PagedResult<TaskModel> Tasks { get; private set; }

        public static TaskListModel CreateFrom(PagedResult<Task> tasks)
        {
            // Each task gets its own TaskModelBuilder. The skipped count, page size and total
            // carry over unchanged, so the paging stays the same.
            var tasksList = tasks.List.Select(t => new TaskModelBuilder().CreateFrom(t)).ToList();
            return new TaskListModel
            {
                Tasks = new PagedResult<TaskModel>(tasksList, tasks.Skipped, tasks.PageSize, tasks.Total)
            };
        }
    }
}
