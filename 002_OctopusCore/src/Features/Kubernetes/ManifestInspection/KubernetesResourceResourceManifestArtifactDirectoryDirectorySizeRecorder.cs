/*
 * Measures the disk space used by the manifest sub-directory of the encrypted attachment store. It
 * caches the byte count in memory for five minutes, so repeated gauge reads do not walk the
 * directory each time.
 */
using System.IO;
using Microsoft.Extensions.Caching.Memory;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Artifacts;
using Octopus.Core.Model.Kubernetes;

namespace Octopus.Core.Features.Kubernetes.ManifestInspection;

public class KubernetesResourceResourceManifestArtifactDirectoryDirectorySizeRecorder : IKubernetesResourceManifestArtifactDirectorySizeRecorder
{
    const string CacheKey = "KubernetesResourceManifestArtifactsDirectorySizeInBytes";
    static readonly TimeSpan CacheExpiry = TimeSpan.FromMinutes(5);

    readonly IEncryptedAttachmentStore encryptedAttachmentStore;
    readonly IMemoryCache cache;

    public KubernetesResourceResourceManifestArtifactDirectoryDirectorySizeRecorder(IEncryptedAttachmentStore encryptedAttachmentStore, IMemoryCache cache)
    {
        this.encryptedAttachmentStore = encryptedAttachmentStore;
        this.cache = cache;
    }
    
    public ulong GetDirectorySizeInBytes()
    {
        // The expiry is set on the entry inside the factory, so it applies only when a new value
        // is computed. For five minutes after that computation, callers get the cached number.
        return cache.GetOrCreate(CacheKey, entry =>
        {
            var result = GetSizeInBytesInternal();
            entry.AbsoluteExpirationRelativeToNow = CacheExpiry;

            return result;
        });
    }
    
    /// <summary>
    /// Public and uncached, so each direct call walks the directory again.
    /// </summary>
    public ulong GetSizeInBytesInternal()
    {
        return new DirectoryInfo(Path.Combine(encryptedAttachmentStore.RootDirectoryPath, KubernetesResourceManifest.EncryptedAttachmentDirectoryName)).GetSpaceUsed();
    }
}
