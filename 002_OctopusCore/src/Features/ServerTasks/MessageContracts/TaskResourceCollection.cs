/*
 * TaskResourceCollection extends ResourceCollection of TaskResource with two count dictionaries,
 * and TaskSummaryResourceCollection is a standalone page of summaries with totals. Every
 * TaskResourceCollection constructor ends in the items-and-links one. That constructor fills both
 * dictionaries from TaskStatistics.CreateDefaultStatistics.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using Newtonsoft.Json;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.ServerTasks;

namespace Octopus.Core.Features.ServerTasks.MessageContracts
{
    public class TaskResourceCollection : ResourceCollection<TaskResource>
    {
        protected TaskResourceCollection() : base(Enumerable.Empty<TaskResource>(), new LinkCollection())
        {
        }

        /// <summary>
        /// Copies items and links through the chained constructor, then copies TotalResults and
        /// ItemsPerPage, which the base constructor does not take; the count dictionaries keep
        /// their defaults rather than being copied.
        /// </summary>
        public TaskResourceCollection(ResourceCollection<TaskResource> other) : this(other.Items, other.Links)
        {
            (TotalResults, ItemsPerPage) = (other.TotalResults, other.ItemsPerPage);
        }

        public TaskResourceCollection(IEnumerable<TaskResource> items, LinkCollection links) : base(items, links)
        {
            TotalCounts = TaskStatistics.CreateDefaultStatistics();
            TotalCountsInOtherSpaces = TaskStatistics.CreateDefaultStatistics(); 
        }

        [JsonProperty(Order = 8)]
        [Required]
        public Dictionary<string, int> TotalCounts { get; set; }

        [JsonProperty(Order = 9)]
        [Required]
        public Dictionary<string, int> TotalCountsInOtherSpaces { get; set; }
    }

    public class TaskSummaryResourceCollection 
    {
        public TaskSummaryResourceCollection(TaskSummaryResource[] items, int totalResults, int itemsPerPage)
        {
            Items= items;
            TotalResults = totalResults;
            ItemsPerPage = itemsPerPage;
        }

        public TaskSummaryResource[] Items { get; set; }

        public int TotalResults { get; set; }

        public int ItemsPerPage { get; set; }
    }
}
