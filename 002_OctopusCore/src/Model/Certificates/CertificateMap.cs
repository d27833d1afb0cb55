/*
 * Maps certificates to their table. Thumbprint, Subject and NotAfter are virtual columns, computed
 * from the embedded X509 data when a row is written.
 */
using System;
using System.Data;
using Nevermore.Mapping;

namespace Octopus.Core.Model.Certificates
{
    public class CertificateMap : DocumentMap<Certificate>
    {
        /// <summary>
        /// Wider Id column for certificates, and public so other code can use the same limit.
        /// </summary>
        public const int MaxLengthOverride = 210;

        public CertificateMap()
        {
            IdColumn.MaxLength = MaxLengthOverride;
            Column(m => m.Name);
            VirtualColumn<string>("Thumbprint", DbType.String, x => x.CertificateEmbeddedData().X509Certificate.Thumbprint, maxLength: 128);
            // The subject has no length limit.
            VirtualColumn<string>("Subject", DbType.String, x => x.CertificateEmbeddedData().X509Certificate.SubjectName.ToString(), maxLength: int.MaxValue);
            VirtualColumn<DateTime>("NotAfter", DbType.DateTimeOffset, x => x.CertificateEmbeddedData().X509Certificate.NotAfter);

            Column(m => m.EnvironmentIds);
            Column(m => m.TenantIds);
            Column(m => m.TenantTags);
            Column(m => m.Archived);
            Column(m => m.Created);
            Column(m => m.SpaceId);
        }
    }
}
