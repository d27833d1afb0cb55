/*
 * Holds a cron expression schedule and checks the expression on every change by parsing it,
 * turning parse failures into DomainException messages. The timezone is handed to the base
 * ScheduleTriggerFilter constructor.
 */
using System.Diagnostics.CodeAnalysis;
using Newtonsoft.Json;
using NCrontab.Advanced.Exceptions;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Resources.Triggers;
using Octopus.Core.Util;
using Octopus.Data.Model.Cloning;

namespace Octopus.Core.Model.Projects.ProjectTrigger.ScheduledTriggerFilters
{
    [GenerateIDeepCloneable]
    public partial class CronScheduledTriggerFilter : ScheduleTriggerFilter
    {
        /// <summary>
        /// Used for deserialization: it sets only the filter type, so the expression is not parsed.
        /// </summary>
        [JsonConstructor]
        protected CronScheduledTriggerFilter() : base(TriggerFilterType.CronExpressionSchedule)
        {
        }

        public CronScheduledTriggerFilter(string? cronExpression, string? timezone) : base(TriggerFilterType.CronExpressionSchedule, timezone)
        {
            ChangeCronExpression(cronExpression);
        }

        public string CronExpression { get; private set; }

        [MemberNotNull(nameof(CronExpression))]
        public void ChangeCronExpression(string? cronExpression)
        {
            if (string.IsNullOrEmpty(cronExpression))
                throw new DomainException("Cron Expressions must not be null or empty for scheduled project triggers");

            try
            {
                // The parse result is discarded; the call serves only as a check, so an expression
                // is stored only if it parses.
                CronExpressionParser.Parse(cronExpression);
            }
            catch (FormatException exception)
            {
                // Both FormatException and CrontabException become a DomainException carrying the
                // expression and the parser's message. Other exception types propagate unchanged.
                throw new DomainException($"Could not correctly format cron expression {cronExpression} due to {exception.Message}");
            }
            catch (CrontabException exception)
            {
                throw new DomainException($"Could not correctly parse cron expression {cronExpression} due to {exception.Message}");
            }

            CronExpression = cronExpression;
        }

        protected CronScheduledTriggerFilter(CronScheduledTriggerFilter source) : base(source)
        {
            CronExpression = source.CronExpression;
        }

        public override CronScheduledTriggerFilter DeepClone() => new CronScheduledTriggerFilter(this);
    }
}
