/*
 * Scheduled trigger filter with a single start time and a DaysOfWeek value. The public constructor
 * validates the timezone in the base class, then the start time, then the days. Each later change
 * goes through the same checks.
 */
using System;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Resources;
using Newtonsoft.Json;
using Octopus.Core.Resources.Projects;
using Octopus.Core.Resources.Triggers;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Versioning.Octopus;
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Model.Projects.Events;
using Octopus.Data.Model.Cloning;

namespace Octopus.Core.Model.Projects.ProjectTrigger.ScheduledTriggerFilters
{
    [GenerateIDeepCloneable]
    public partial class OnceDailyScheduledTriggerFilter : ScheduleTriggerFilter
    {
        /// <summary>
        /// Deserialization path that skips every validation in the public constructor.
        /// </summary>
        [JsonConstructor]
        protected OnceDailyScheduledTriggerFilter() : base(TriggerFilterType.OnceDailySchedule) { }

        public OnceDailyScheduledTriggerFilter(DateTime startTime, DaysOfWeek daysOfWeek, string timezone)
            : base(TriggerFilterType.OnceDailySchedule, timezone)
        {
            ChangeStartTime(startTime);
            ChangeDaysOfWeek(daysOfWeek);
        }

        public DateTime StartTime { get; private set; }
        public DaysOfWeek DaysOfWeek { get; private set; }

        /// <summary>
        /// Takes a nullable value so that a missing start time is rejected with a DomainException
        /// rather than stored.
        /// </summary>
        public void ChangeStartTime(DateTime? startTime) 
        {
            if (!startTime.HasValue)
            {
                throw new DomainException("Once daily scheduled triggers must set a start time");
            }

            StartTime = startTime.Value;
        }

        public void ChangeDaysOfWeek(DaysOfWeek daysOfWeek)
        {
            // Only the None value is rejected here. Any other DaysOfWeek value is stored as given.
            if (daysOfWeek == DaysOfWeek.None)
            {
                throw new DomainException("There must be at least one day selected for once daily scheduled triggers");
            }

            DaysOfWeek = daysOfWeek;
        }

        /// <summary>
        /// Copies the start time and days after the base copy. DeepClone uses this constructor.
        /// </summary>
        protected OnceDailyScheduledTriggerFilter(OnceDailyScheduledTriggerFilter source) : base(source)
        {
            StartTime = source.StartTime;
            DaysOfWeek = source.DaysOfWeek;
        }

        public override OnceDailyScheduledTriggerFilter DeepClone()
        {
            return new OnceDailyScheduledTriggerFilter(this);
        }
    }
}
