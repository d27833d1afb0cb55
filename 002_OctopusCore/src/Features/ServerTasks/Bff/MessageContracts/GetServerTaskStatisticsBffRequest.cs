/*
 * Message contracts for task statistics: the request takes every filter from BffServerTasksFilters
 * and adds nothing, while the response reports counts and a remaining wait time.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Features.ServerTasks.MessageContracts;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.ServerTasks.Bff.MessageContracts
{
    [MessageContract]
    public class GetServerTaskStatisticsBffRequest : BffServerTasksFilters, IRequest<GetServerTaskStatisticsBffRequest, GetServerTaskStatisticsBffResponse>
    {
        /// <summary>
        /// The constructor sets nothing; all filters come from property setters and keep their
        /// empty-collection defaults otherwise.
        /// </summary>
        public GetServerTaskStatisticsBffRequest()
        {
        }
    }

    /// <summary>
    /// Every value is supplied through the primary constructor and exposed as a required settable
    /// property.
    /// </summary>
    [MessageContract]
    public class GetServerTaskStatisticsBffResponse(
        int running,
        int waiting,
        int needsApproval,
        TimeSpan remainingWaitTime,
        Dictionary<string, int> totalCountsInOtherSpaces)
    {
        [Required]
        public int Running { get; set; } = running;

        [Required]
        public int Waiting { get; set; } = waiting;

        [Required]
        public int NeedsApproval { get; set; } = needsApproval;

        [Required]
        public TimeSpan RemainingWaitTime { get; set; } = remainingWaitTime;

        /// <summary>
        /// A count per key for spaces other than the current one; an empty dictionary means no
        /// counts were reported.
        /// </summary>
        [Required]
        public Dictionary<string, int> TotalCountsInOtherSpaces { get; set; } = totalCountsInOtherSpaces;
    }
}
