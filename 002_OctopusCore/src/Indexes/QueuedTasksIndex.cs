/*
 * Builds a RavenDB map-only index over Task documents, with one entry for each task in the Queued
 * state holding its Id, ConcurrencyTag and QueueTime as queryable fields.
 */
using System;
using System.Linq;
using Octopus.Core.Model;

namespace Octopus.Core.Indexes
{
    public class QueuedTasksIndex : Raven.Client.Indexes.AbstractIndexCreationTask<Task, QueuedTasksIndex.Result>
    {
        public QueuedTasksIndex()
        {
            // The state filter runs when the index is built, so a task leaves the index once its
            // stored State is no longer Queued.
            Map = tasks => from task in tasks
                           where task.State == TaskState.Queued
                           select new Result
                                  {
                                      Id = task.Id,
                                      ConcurrencyTag = task.ConcurrencyTag,
                                      QueueTime = task.QueueTime
                                  };
        }

        public class Result
        {
            public string Id { get; set; }
            public string ConcurrencyTag { get; set; }
            public DateTimeOffset QueueTime { get; set; }
        }
    }
}
