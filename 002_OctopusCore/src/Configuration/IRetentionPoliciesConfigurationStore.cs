/*
 * Configuration store that gives the cron expression scheduling retention policies.
 */
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;

namespace Octopus.Core.Configuration
{
    public interface IRetentionPoliciesConfigurationStore : IConfigurationDocumentStore<RetentionPoliciesConfiguration>
    {
        string GetRetentionPoliciesCronExpression();
    }
}
