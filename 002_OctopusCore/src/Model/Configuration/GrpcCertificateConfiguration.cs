/*
 * Holds the certificate saved under SingletonId as its own configuration document. It is laid out
 * like CertificateConfiguration but uses a separate Id, so the two certificates are stored and
 * loaded independently. Name, certificate data and thumbprint sit in the nested JsonColumn behind
 * Json, and the public properties pass straight through to it. ChangeX509Certificate replaces all
 * three at once from an X509Certificate2.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.Security.Cryptography.X509Certificates;
using Octopus.Data.Model;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Configuration;
using Octopus.Data.Model.Equatable;
using Octopus.Shared.Security.Certificates;

namespace Octopus.Core.Model.Configuration
{
    public partial class GrpcCertificateConfiguration : ConfigurationDocument, ICertificateConfiguration
    {
        /// <summary>
        /// Registered as this type's discriminator value, so it must not clash with
        /// CertificateConfiguration.GlobalId or any other document Id.
        /// </summary>
        public static string SingletonId = "certificate-grpc";

        public GrpcCertificateConfiguration() : base(SingletonId)
        {
        }
        
        JsonColumn Json { get; set; } = new();

        [NotMapped]
        public string Name
        {
            get => Json.Name;
            set => Json.Name = value;
        }

        [NotMapped]
        public SensitiveString CertificateData
        {
            get => Json.CertificateData;
            set => Json.CertificateData = value;
        }

        [NotMapped]
        public string Thumbprint
        {
            get => Json.Thumbprint;
            set => Json.Thumbprint = value;
        }

        public void ChangeX509Certificate(X509Certificate2 certificate)
        {
            CertificateData = Convert.ToBase64String(CertificateEncoder.Export(certificate)).ToSensitiveString();
            Thumbprint = certificate.Thumbprint;
            Name = certificate.SubjectName.Name;
        }
        
        [GenerateIDeepCloneable]
        [GenerateIEquatable]
        public sealed partial class JsonColumn : IDeepCloneable<JsonColumn>, IEquatable<JsonColumn>
        {
            public string? Name { get; set; }
            public SensitiveString? CertificateData { get; set; }
            public string? Thumbprint { get; set; }
        }
    }
}
