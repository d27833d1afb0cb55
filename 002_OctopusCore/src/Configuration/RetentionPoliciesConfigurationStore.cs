/*
 * Document store for the retention policy configuration under the fixed id "retentionpolicies",
 * exposing the stored cron schedule.
 */
using Octopus.Data.Storage.Configuration;
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;

namespace Octopus.Core.Configuration;

public class RetentionPoliciesConfigurationStore : ConfigurationDocumentStore<RetentionPoliciesConfiguration>, IRetentionPoliciesConfigurationStore
{
    public static string SingletonId = "retentionpolicies";
    public static string ConfigurationSetName = "Retention Policies";
    public static string ConfigurationSetDescription = "Retention Policy settings";

    public RetentionPoliciesConfigurationStore(IConfigurationStore configurationStore)
        : base(configurationStore)
    {
    }

    public override string Id => SingletonId;

    /// <summary>
    /// Returns the value held in the stored document, which is the default schedule unless
    /// SetCronExpression replaced it.
    /// </summary>
    public string GetRetentionPoliciesCronExpression() => GetProperty(c => c.CronExpression);
}
