/*
 * Resource holding the cron expression for the retention policies configuration, with display name
 * and description metadata. The description says the expression runs on UTC time. CronExpression
 * starts from RetentionPoliciesConfiguration.DefaultCronExpression unless it is set.
 */
using System.ComponentModel;
using Octopus.Core.Configuration;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Retention.MessageContracts;

[MessageContract]
public class RetentionPoliciesConfigurationResource : Resource
{
    public const string CronExpressionDescription =
        "Enter the cron expression to configure when the trigger should execute " +
        "(Note this expression will run on UTC time). " +
        "For information about cron expressions, " +
        "see our docs: [Constructing a cron expression in Octopus.](https://docs.example/CronExpressions)";


    [DisplayName("Cron Expression")]
    [Description(CronExpressionDescription)]
    public string CronExpression { get; set; } = RetentionPoliciesConfiguration.DefaultCronExpression;
}
