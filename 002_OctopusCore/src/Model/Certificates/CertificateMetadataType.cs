/*
 * Marks certificate metadata as invalid or valid, through a deep-cloneable interface that exposes
 * that type.
 */
using Octopus.Data.Model.Cloning;

namespace Octopus.Core.Model.Certificates;

public enum CertificateMetadataType
{
    Invalid,
    Valid
}

public interface ICertificateMetadata : IDeepCloneable<ICertificateMetadata>
{
    CertificateMetadataType Type { get; }
}
