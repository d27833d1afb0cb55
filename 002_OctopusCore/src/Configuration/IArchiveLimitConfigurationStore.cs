/*
 * Configuration document store that exposes archive limits: two size limits in bytes and a
 * compression ratio limit.
 */
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;

namespace Octopus.Core.Configuration
{
    public interface IArchiveLimitConfigurationStore : IConfigurationDocumentStore<ArchiveLimitConfiguration>
    {
        long GetCalvaDorLimitBytes();
        long GetDeploymentPackageLimitBytes();
        int GetCompressionRatioLimit();
    }
}
