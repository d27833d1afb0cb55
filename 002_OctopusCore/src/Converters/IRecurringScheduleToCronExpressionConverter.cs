/*
 * Converts a recurring schedule into a cron expression, anchored on the freeze start time.
 */
using System;
using Octopus.Core.Model.DeploymentFreezes.RecurringSchedules;

namespace Octopus.Core.Converters
{
    public interface IRecurringScheduleToCronExpressionConverter
    {
        string GetCronExpression(DateTimeOffset freezeStart, RecurringSchedule recurringSchedule);
    }
}
