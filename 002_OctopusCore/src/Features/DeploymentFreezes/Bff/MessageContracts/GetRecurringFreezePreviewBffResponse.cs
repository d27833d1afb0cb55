/*
 * Returns the previewed occurrences as a list of start and end pairs. The list starts empty on a
 * new instance, never null.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.DeploymentFreezes.Bff.MessageContracts
{
    [MessageContract]
    [Experimental]
    public class GetRecurringFreezePreviewBffResponse
    {
        [Required]
        public List<FreezeScheduleResource> Schedules { get; set; } = new List<FreezeScheduleResource>();
    }

    public class FreezeScheduleResource
    {
        /// <summary>
        /// Each entry keeps one occurrence's bounds as DateTimeOffset values, so each value carries
        /// its own UTC offset.
        /// </summary>
        public DateTimeOffset ScheduleStart { get; set; }
        public DateTimeOffset ScheduleEnd { get; set; }
    }
}
