/*
 * Holds the cron schedule for retention policy runs in a configuration document's JSON payload. It
 * starts with a default schedule and only takes new schedules after they are parsed and sanitized.
 */
using System.ComponentModel.DataAnnotations.Schema;
using NCrontab.Advanced;
using Octopus.Core.Extensions;
using Octopus.Core.Util;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Configuration;
using Octopus.Data.Model.Equatable;

namespace Octopus.Core.Configuration;

public partial class RetentionPoliciesConfiguration : ConfigurationDocument
{
    /// <summary>
    /// Standard five-field cron for minute 0 of every fourth hour.
    /// </summary>
    internal static readonly string DefaultCronExpression = "0 */4 * * *";

    public RetentionPoliciesConfiguration()
        : base(RetentionPoliciesConfigurationStore.SingletonId)
    {
        // Set in the constructor so that a new document always has a schedule, since JsonData
        // itself leaves the value null.
        CronExpression = DefaultCronExpression;
    }

    private JsonData Json { get; } = new();

    [NotMapped]
    public string? CronExpression
    {
        get => Json.CronExpression;
        private set => Json.CronExpression = value;
    }

    public void SetCronExpression(string cronExpression)
    {
        // The expression is assigned only after Parse returns, so an expression that makes it
        // throw leaves the stored value unchanged.
        var crontabSchedule = CronExpressionParser.Parse(cronExpression);
        CronExpression = crontabSchedule.Sanitized();
    }

    [GenerateIDeepCloneable]
    [GenerateIEquatable]
    public sealed partial class JsonData : IDeepCloneable<JsonData>
    {
        public string? CronExpression { get; set; }
    }
}
