/*
 * Exposes the limits from the single archive-limit document: byte limits are read through the
 * document, where overrides take precedence over defaults, while the compression ratio skips the
 * document and uses its environment-backed default.
 */
using Octopus.Data.Storage.Configuration;
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;

namespace Octopus.Core.Configuration;

public class ArchiveLimitConfigurationStore : ConfigurationDocumentStore<ArchiveLimitConfiguration>, IArchiveLimitConfigurationStore
{
    public static string SingletonId = "archive-limit";

    public ArchiveLimitConfigurationStore(IConfigurationStore configurationStore)
        : base(configurationStore)
    {
    }

    public override string Id => SingletonId;

    public long GetCalvaDorLimitBytes() => GetProperty(c => c.CalvaDorBytes);

    public long GetDeploymentPackageLimitBytes() => GetProperty(c => c.DeploymentPackageBytes);

    public int GetCompressionRatioLimit() => ArchiveLimitConfiguration.DefaultCompressionRatio;
}
