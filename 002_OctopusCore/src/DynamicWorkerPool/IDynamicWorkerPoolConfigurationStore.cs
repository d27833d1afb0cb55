/*
 * Configuration store for the dynamic worker pool: enabled and pool-template flags, the leaser
 * host, an API key held as a SensitiveString, and the pool templates.
 */
using Octopus.Data.Model;
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;

namespace Octopus.Core.DynamicWorkerPool;

public interface IDynamicWorkerPoolConfigurationStore : IConfigurationDocumentStore<DynamicWorkerPoolConfiguration>
{
    bool IsEnabled { get; }
    bool IsPoolTemplatesEnabled { get; }
    string GetLeaserHost();
    SensitiveString GetApiKey();
    DynamicWorkerPoolTemplate[] GetPoolTemplates();
}
