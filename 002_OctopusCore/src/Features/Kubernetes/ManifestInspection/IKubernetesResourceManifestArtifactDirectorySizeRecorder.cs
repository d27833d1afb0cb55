/*
 * Reports a directory's size in bytes as an unsigned 64-bit count.
 */
using System;

namespace Octopus.Core.Features.Kubernetes.ManifestInspection;
public interface IKubernetesResourceManifestArtifactDirectorySizeRecorder
{
    UInt64 GetDirectorySizeInBytes();
}
