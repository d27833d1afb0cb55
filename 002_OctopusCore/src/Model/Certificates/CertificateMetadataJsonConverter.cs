/*
 * A JSON converter for ICertificateMetadata. It reads the Type property and maps Valid to
 * ValidCertificateMetadata and Invalid to InvalidCertificateMetadata.
 */
using System;
using System.Collections.Generic;
using CalvaDor.Extensibility.JsonConverters;

namespace Octopus.Core.Model.Certificates;

public class CertificateMetadataJsonConverter : InheritedClassConverter<ICertificateMetadata, CertificateMetadataType>
{
    protected override IDictionary<CertificateMetadataType, Type> DerivedTypeMappings => CertificateMetadataTypeMappings;

    protected override string TypeDesignatingPropertyName => nameof(ICertificateMetadata.Type);

    /// <summary>
    /// Reads a static field declared further down. That is fine, because static fields are set
    /// before any instance is built.
    /// </summary>
    protected override Type DefaultType { get; } = defaultType;

    static readonly IDictionary<CertificateMetadataType, Type> CertificateMetadataTypeMappings  = new Dictionary<CertificateMetadataType, Type>
    {
        { CertificateMetadataType.Valid, typeof(ValidCertificateMetadata) },
        { CertificateMetadataType.Invalid, typeof(InvalidCertificateMetadata) }
    };

    static readonly Type defaultType = typeof(InvalidCertificateMetadata);
}
