/*
 * Models a stored certificate within a space: the raw certificate data, its password and parsed
 * metadata, plus environment and tenant scoping, an archive timestamp and an expiry warning level.
 * Notes, data, password, metadata, tenanted mode and the replacement link live in a private nested
 * JsonData object. Thumbprint, subject and expiry date are copied out of the parsed root
 * certificate into plain properties. ChangeCertificate parses new data and refreshes those copied
 * fields, and both the public constructor and Replace go through it. Replace and Restore swap
 * content between this instance and an archived snapshot that points back through ReplacedBy,
 * while ExpandVariable turns one certificate variable into a set of derived variables.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Microsoft.EntityFrameworkCore.Metadata;
using Newtonsoft.Json;
using Octopus.Core.Certificates;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Certificates;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Tenants;
using Octopus.Data;
using Octopus.Data.Model;
using Octopus.Data.Model.Cloning;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Extensions;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.Shared.Util;
using Octopus.TinyTypes;
using Octopus.Variables;
using Org.BouncyCastle.OpenSsl;
using SensitiveString = Octopus.Data.Model.SensitiveString;

namespace Octopus.Core.Model
{
    public class Certificate : IDocument, IExpandVariables, ILimitedToEnvironment, ICanChangeSpace, ICanBeFullTableCached, IMayHaveSpace, IHaveDataVersion
    {
        public const string JsonColumnName = "Json";
        /// <summary>
        /// The thresholds are kept as const strings so they can appear where a compile-time string
        /// is required; the int forms below are parsed from them once, when the type initialises,
        /// giving 20 and 10 days.
        /// </summary>
        public const string FirstWarningDaysText = "20";
        public const string SecondWarningDaysText = "10";
        public static readonly int FirstWarningDays = int.Parse(FirstWarningDaysText);
        public static readonly int SecondWarningDays = int.Parse(SecondWarningDaysText);

        /// <summary>
        /// Upper limit for Id values; the snapshot ids that Replace builds are eight characters
        /// longer than the source Id.
        /// </summary>
        public const int MaxIdLength = 210;
        public const int MaxThumbprintLength = 128;

        /// <summary>
        /// Holds the values that Certificate exposes through its NotMapped properties, so they are
        /// kept together as one object.
        /// </summary>
        public class JsonData : IDeepCloneable<JsonData>
        {
            public string? Notes { get; set; }
            public SensitiveString? CertificateData { get; set; }
            public SensitiveString? Password { get; set; }
            public ICertificateMetadata? CertificateMetadata { get; set; }
            public TenantedDeploymentMode? TenantedDeploymentParticipation { get; set; }
            public string? ReplacedBy { get; set; }

            /// <summary>
            /// Only CertificateMetadata goes through its own DeepClone; each other member is
            /// assigned to the copy as it stands.
            /// </summary>
            public JsonData DeepClone()
            {
                return new JsonData
                {
                    Notes = Notes,
                    CertificateData = CertificateData,
                    Password = Password,
                    CertificateMetadata = CertificateMetadata.DeepClone(),
                    TenantedDeploymentParticipation = TenantedDeploymentParticipation,
                    ReplacedBy = ReplacedBy
                };
            }
        }

        /// <summary>
        /// The Change methods replace the contents of these collections in place, while Replace and
        /// Restore assign the collection objects themselves from one instance to another.
        /// </summary>
        [AuditRelatedCollection]
        public ReferenceCollection<DeploymentEnvironmentId> EnvironmentIds { get; private set; } = new();

        [AuditRelatedCollection]
        public ReferenceCollection<TenantId> TenantIds { get; private set; } = new();

        public ReferenceCollection TenantTags { get; private set; } = new();

        /// <summary>
        /// Defaults to the local time of construction; Replace gives the old value to the snapshot
        /// and resets the live certificate to now.
        /// </summary>
        public DateTimeOffset Created { get; private set; } = DateTimeOffset.Now;

        /// <summary>
        /// Backing store for every NotMapped property below; it starts empty, so those getters
        /// return null until a value is set.
        /// </summary>
        private JsonData Json { get; set; } = new();

#pragma warning disable CS0612 // Type or member is obsolete
        /// <summary>
        /// Builds a certificate from column values alone; data, password and metadata stay unset
        /// here, and the entity type argument is ignored.
        /// </summary>
        protected Certificate(IEntityType _, SpaceId spaceId, string id, string name, string? thumbprint, string? subject, DateTimeOffset notAfter)
        {
            Id = id;
            Name = name;
            SpaceId = spaceId;
            Thumbprint = thumbprint;
            Subject = subject;
            NotAfter = notAfter;
        }
#pragma warning restore CS0612 // Type or member is obsolete

        /// <summary>
        /// Used by Newtonsoft.Json when deserialising: thumbprint, subject and expiry are rebuilt
        /// from the root certificate when the metadata is valid, and for any other metadata they
        /// are left null and NotAfter keeps its default value.
        /// </summary>
        [JsonConstructor]
        protected Certificate(
            SpaceId spaceId,
            string id,
            string name,
            SensitiveString? certificateData,
            SensitiveString? password,
            ICertificateMetadata? certificateMetadata)
        {
            Id = id;
            Name = name;
            SpaceId = spaceId;
            CertificateData = certificateData;
            Password = password;
            CertificateMetadata = certificateMetadata;

            if (CertificateMetadata is ValidCertificateMetadata meta)
            {
                Thumbprint = meta.RootCertificate.Thumbprint;
                Subject = meta.RootCertificate.SubjectName.ToString();
                NotAfter = meta.RootCertificate.NotAfter;
            }
            else
            {
                Thumbprint = null;
                Subject = null;
            }
        }

        /// <summary>
        /// ChangeCertificate parses the data here, so construction fails with a DomainException
        /// when the data or password cannot be read.
        /// </summary>
        public Certificate(SpaceId spaceId, CertificateId id, string name, SensitiveString certificateData, SensitiveString? password)
        {
            SpaceId = spaceId;
            Id = id.Value;
            Name = name;
            ChangeCertificate(certificateData, password);
        }

        public string Id { get; private set; }

        [NotMapped]
        public string? Notes
        {
            get => Json.Notes;
            private set => Json.Notes = value;
        }

        public string Name { get; private set; }

        public SpaceId SpaceId { get; private set; }

        [NotMapped]
        public SensitiveString? CertificateData
        {
            get => Json.CertificateData;
            private set => Json.CertificateData = value;
        }

        [NotMapped]
        public SensitiveString? Password
        {
            get => Json.Password;
            private set => Json.Password = value;
        }

        [NotMapped]
        public ICertificateMetadata? CertificateMetadata
        {
            get => Json.CertificateMetadata;
            private set => Json.CertificateMetadata = value;
        }

        [JsonIgnore]
        public string? Thumbprint { get; private set; }

        [JsonIgnore]
        public string? Subject { get; private set; }

        [JsonIgnore]
        public DateTimeOffset NotAfter { get; private set; }

        ReadOnlyReferenceCollection<DeploymentEnvironmentId> ILimitedToEnvironment.EnvironmentIds => EnvironmentIds.ToReadOnlyReferenceCollection();

        [ExcludeFromAuditDiff] public byte[]? DataVersion { get; private set; }

        /// <summary>
        /// When no mode was stored, any tenant id or tag gives TenantedOrUntenanted and otherwise
        /// Untenanted; for example, one tenant tag and no stored mode reports TenantedOrUntenanted.
        /// </summary>
        [NotMapped]
        public TenantedDeploymentMode TenantedDeploymentParticipation
        {
            get
            {
                if (Json.TenantedDeploymentParticipation.HasValue)
                    return Json.TenantedDeploymentParticipation.Value;

                if (TenantIds.Any() || TenantTags.Any())
                    return TenantedDeploymentMode.TenantedOrUntenanted;

                return TenantedDeploymentMode.Untenanted;
            }
            set => Json.TenantedDeploymentParticipation = value;
        }

        /// <summary>
        /// Null while the certificate is live; Replace refuses to act when this has a value.
        /// </summary>
        public DateTimeOffset? Archived { get; set; }

        [NotMapped]
        public string? ReplacedBy
        {
            get => Json.ReplacedBy;
            private set => Json.ReplacedBy = value;
        }

        /// <summary>
        /// Moves only forward through TryUpdateExpirationWarning; Replace resets it to None for new
        /// content and Restore copies it back from the snapshot.
        /// </summary>
        public ExpirationWarning ExpirationWarning { get; private set; }

        /// <summary>
        /// Both expansion methods reject any variable type other than this one.
        /// </summary>
        VariableType ExpandableVariableType => VariableType.Certificate;

        public void ChangeSpaceId(SpaceId spaceId)
        {
            SpaceId = spaceId;
        }

        public void ChangeName(string name)
        {
            Name = name;
        }

        public void ChangeNotes(string? notes)
        {
            Notes = notes;
        }

        /// <summary>
        /// The attribute tells the compiler these members are non-null after a normal return, which
        /// lets the public constructor leave them to this method. Data and password are stored
        /// first because ParseCertificateData reads them; on a parse failure they keep the new
        /// values while metadata, thumbprint, subject and expiry keep their old ones.
        /// </summary>
        [MemberNotNull(nameof(CertificateData), nameof(CertificateMetadata), nameof(Thumbprint), nameof(Subject), nameof(NotAfter))]
        public void ChangeCertificate(SensitiveString certificateData, SensitiveString? password)
        {
            CertificateData = certificateData;
            Password = password;
            try
            {
                var valid = new ValidCertificateMetadata(ParseCertificateData());
                CertificateMetadata = valid;

                Thumbprint = valid.RootCertificate.Thumbprint;
                Subject = valid.RootCertificate.SubjectName.ToString();
                NotAfter = valid.RootCertificate.NotAfter;
            }
            catch (Exception ex) when (ex.Message.Contains("password"))
            {
                if (string.IsNullOrEmpty(password?.Value))
                {
                    throw new DomainException("Missing password (otherwise possible corrupt file)");
                }
                throw new DomainException("Incorrect password (otherwise possible corrupt file)");
            }
            catch (Exception e)
            {
                throw new DomainException(
                    $"Could not parse certificate data. Possible causes: 1) The certificate format is not supported. 2) The password is incorrect.  3) The file is corrupt.  Error: {e.Message}");
            }
        }

        public void ChangeEnvironmentIds(IEnumerable<DeploymentEnvironmentId> environmentIds)
        {
            EnvironmentIds.ReplaceAll(environmentIds);
        }

        public void ChangeTenantIds(IEnumerable<TenantId> tenantIds)
        {
            TenantIds.ReplaceAll(tenantIds);
        }

        public void ChangeTenantTags(IEnumerable<string> tenantTags)
        {
            TenantTags.ReplaceAll(tenantTags);
        }

        public void ChangeTenantedDeploymentParticipation(TenantedDeploymentMode mode)
        {
            TenantedDeploymentParticipation = mode;
        }

        public bool ExpandsVariableType(VariableType variableType)
        {
            return variableType == ExpandableVariableType;
        }

        /// <summary>
        /// A reference matches only when it equals this certificate's Id exactly.
        /// </summary>
        public bool CanExpand(string referencedEntityId)
        {
            return referencedEntityId == Id;
        }

        /// <summary>
        /// Reads valid metadata first, so invalid or missing metadata throws before any variable is
        /// built. Each entry is named by appending a suffix to the declaration's name and keeps its
        /// scope; a declaration named MyCert gives MyCert.Type, MyCert.Thumbprint and so on.
        /// </summary>
        public IEnumerable<VariableDeclaration> ExpandVariable(VariableDeclaration variableDeclaration)
        {
            if (variableDeclaration.Type != ExpandableVariableType)
                throw new InvalidOperationException(
                    $"Can only expand variables for type {ExpandableVariableType}");

            var metadata = GetValidMetadata();

            // The boolean argument marks a value sensitive: RawOriginal, Password and Pfx are
            // flagged, and the public forms are not. NotAfter and NotBefore use the round-trip "O"
            // format.
            var result = new List<VariableDeclaration>
            {
                new(variableDeclaration.Name + ".Type", "Certificate", false, variableDeclaration.Scope),
                new(variableDeclaration.Name + ".Name", Name, false, variableDeclaration.Scope),
                new(variableDeclaration.Name + ".Thumbprint", metadata.RootCertificate.Thumbprint, false, variableDeclaration.Scope),
                new(variableDeclaration.Name + ".Subject", metadata.RootCertificate.SubjectName.ToString(), false, variableDeclaration.Scope),
                new(variableDeclaration.Name + ".SubjectCommonName", metadata.RootCertificate.SubjectName.CommonName, false, variableDeclaration.Scope),
                new(variableDeclaration.Name + ".Issuer", metadata.RootCertificate.IssuerName.ToString(), false, variableDeclaration.Scope),
                new(variableDeclaration.Name + ".NotAfter", metadata.RootCertificate.NotAfter.ToString("O"), false, variableDeclaration.Scope),
                new(variableDeclaration.Name + ".NotBefore", metadata.RootCertificate.NotBefore.ToString("O"), false, variableDeclaration.Scope),
                new(variableDeclaration.Name + ".RawOriginal", CertificateData!.Value, true, variableDeclaration.Scope),
                new(variableDeclaration.Name + ".Password", Password?.Value!, true, variableDeclaration.Scope),
                new(variableDeclaration.Name + ".Pfx", System.Convert.ToBase64String(CertificateExporter.Export(this, CertificateFormat.Pkcs12)), true, variableDeclaration.Scope),
                new(variableDeclaration.Name + ".Certificate", System.Convert.ToBase64String(CertificateExporter.Export(this, CertificateFormat.Der)), false, variableDeclaration.Scope),
                new(variableDeclaration.Name + ".CertificatePem", System.Text.Encoding.ASCII.GetString(CertificateExporter.Export(this, CertificateFormat.Pem)), false, variableDeclaration.Scope),
                new(variableDeclaration.Name + ".ChainPem", CertificateExporter.ExportPem(this, includePrivateKey: false, includePrimaryCertificate: false, includeChainCertificates: true) ?? "", false, variableDeclaration.Scope)
            };

            // Private key variables are added only when the metadata reports a key; the key comes
            // from parsing the certificate data again, and its encoded bytes are written as
            // base64.
            if (metadata.HasPrivateKey)
            {
                var meta = ParseCertificateData().PrivateKey;

                result.Add(
                    new VariableDeclaration(
                        KnownVariables.Certificate.PrivateKey(variableDeclaration.Name),
                        System.Convert.ToBase64String(meta.Key.GetEncoded()),
                        true,
                        variableDeclaration.Scope));

                result.Add(
                    new VariableDeclaration(
                        KnownVariables.Certificate.PrivateKeyPem(variableDeclaration.Name),
                        CertificateExporter.ExportPem(this, includeChainCertificates: false, includePrivateKey: true, includePrimaryCertificate: false),
                        true,
                        variableDeclaration.Scope));
            }

            return result;
        }

        /// <summary>
        /// Keep this list in step with the suffixes produced by ExpandVariable; the sensitive flags
        /// here match it for PrivateKey and PrivateKeyPem.
        /// </summary>
        public IReadOnlyList<(string name, bool isSensitive)> GetVariableReferencePropertiesToExpand(VariableType variableType)
        {
            if (variableType != ExpandableVariableType)
                throw new InvalidOperationException($"Can only expand variables for type {ExpandableVariableType}");

            return new[]
            {
                ("Name", false),
                ("Thumbprint", false),
                ("Subject", false),
                ("SubjectCommonName", false),
                ("Issuer", false),
                ("NotAfter", false),
                ("NotBefore", false),
                ("RawOriginal", true),
                ("Password", true),
                ("Pfx", true),
                ("Certificate", false),
                ("CertificatePem", false),
                ("ChainPem", false),
                ("PrivateKey", true),
                ("PrivateKeyPem", true)
            };
        }

        /// <summary>
        /// This instance stays live under its Id and takes the new content, while the returned
        /// archived snapshot holds the old content and settings.
        /// </summary>
        public Certificate Replace(string certificateData, string? password)
        {
            if (Archived != null)
            {
                throw new DomainException("Archived certificate cannot be replaced.");
            }

            if (!string.IsNullOrEmpty(ReplacedBy))
            {
                throw new DomainException("Replaced by certificate cannot be replaced.");
            }

            // For Id Certificates-1 this gives Certificates-1-r- followed by five random
            // characters.
            var id = Id + "-r-" + RandomStringGenerator.Generate(5); // this must be bounded by MaxIdLength, so keep this fairly short

            // The snapshot must be built before ChangeCertificate below overwrites the data and
            // password it copies. Its ReplacedBy points back to this Id, which Restore checks.
            // Because the guard above ensured Archived is null, the snapshot is always archived at
            // the current time.
            var replacedCertificate = new Certificate(SpaceId, id, Name, CertificateData!, Password, CertificateMetadata)
            {
                ReplacedBy = Id,
                Archived = Archived ?? DateTimeOffset.Now, // The source certificate is archived on replacement
                Created = Created,                         // The new certificate should take on all the same properties of the old one, including being linked to the same env/tenant scope
                Notes = Notes,
                EnvironmentIds = EnvironmentIds,
                TenantIds = TenantIds,
                TenantTags = TenantTags,
                TenantedDeploymentParticipation = TenantedDeploymentParticipation,
                ExpirationWarning = ExpirationWarning
            };

            // Replace this certificate with the new values and reset the date
            ChangeCertificate(certificateData.ToSensitiveString(), password?.ToSensitiveString());
            // The live certificate counts as newly created and unarchived, and its warning
            // restarts at None so TryUpdateExpirationWarning works from the new expiry.
            Created = DateTimeOffset.Now;
            Archived = null;
            ExpirationWarning = ExpirationWarning.None;

            // Return the archived one
            return replacedCertificate;
        }

        /// <summary>
        /// Checks that the snapshot points back to this Id and is archived, then copies its fields
        /// back; because the snapshot must be archived, this instance takes on its non-null
        /// Archived timestamp.
        /// </summary>
        public void Restore(Certificate replacedCertificate)
        {
            if (replacedCertificate.ReplacedBy != Id)
            {
                throw new DomainException($"The Certificate ID in the 'ReplacedBy' field {replacedCertificate.ReplacedBy} of Certificate {replacedCertificate.Id} does not match the ID of the Certificate {Id} being deleted.");
            }

            if (replacedCertificate.Archived == null)
            {
                throw new DomainException($"The Certificate {replacedCertificate.Id} cannot be restored as it is not archived.");
            }

            ReplacedBy = null!;
            Name = replacedCertificate.Name;
            Archived = replacedCertificate.Archived;
            Created = replacedCertificate.Created;
            Notes = replacedCertificate.Notes;
            EnvironmentIds = replacedCertificate.EnvironmentIds;
            TenantIds = replacedCertificate.TenantIds;
            TenantTags = replacedCertificate.TenantTags;
            ExpirationWarning = replacedCertificate.ExpirationWarning;
            CertificateData = replacedCertificate.CertificateData;
            Password = replacedCertificate.Password;
            CertificateMetadata = replacedCertificate.CertificateMetadata;
            Thumbprint = replacedCertificate.Thumbprint;
            Subject = replacedCertificate.Subject;
            NotAfter = replacedCertificate.NotAfter;
        }

        /// <summary>
        /// Builds parsed data from CertificateData and Password on each call, with no caching; any
        /// failure is rethrown as CertificateParseException carrying this certificate's name and
        /// id.
        /// </summary>
        public CertificatedData ParseCertificateData()
        {
            try
            {
                return new CertificatedData(CertificateData!, Password);
            }
            catch (Exception e)
            {
                throw new CertificateParseException(e, Name, Id);
            }
        }

        /// <summary>
        /// Returns the metadata only when it is valid; invalid metadata throws with its recorded
        /// error, and null or any other kind throws ArgumentOutOfRangeException.
        /// </summary>
        public ValidCertificateMetadata GetValidMetadata()
        {
            switch (CertificateMetadata)
            {
                case ValidCertificateMetadata valid:
                    return valid;
                case InvalidCertificateMetadata invalid:
                    throw new CertificateParseException(invalid.ErrorMessage, Name, Id);
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Checks the most severe band first, so each expiry date maps to one level, and returns
        /// true only when the level changes. With 20 and 10 days, a NotAfter 15 days after utcNow
        /// gives FirstWarning, 5 days gives SecondWarning and a date at or before utcNow gives
        /// Expired. Beyond 20 days it returns false and leaves the current level as it is.
        /// </summary>
        public bool TryUpdateExpirationWarning(DateTimeOffset utcNow)
        {
            if (NotAfter <= utcNow)
                return ChangeExpirationWarning(ExpirationWarning.Expired);

            if (NotAfter <= utcNow.AddDays(SecondWarningDays))
                return ChangeExpirationWarning(ExpirationWarning.SecondWarning);

            if (NotAfter <= utcNow.AddDays(FirstWarningDays))
                return ChangeExpirationWarning(ExpirationWarning.FirstWarning);

            return false;
        }

        /// <summary>
        /// Compares underlying enum values: a lower value than the current one throws, so warnings
        /// never step back, and an equal value reports no change.
        /// </summary>
        private bool ChangeExpirationWarning(ExpirationWarning expirationWarning)
        {
            if (expirationWarning < ExpirationWarning)
                throw new InvalidOperationException(
                    $"Cannot transition from {ExpirationWarning} back to {expirationWarning}");

            if (expirationWarning == ExpirationWarning)
                return false;

            ExpirationWarning = expirationWarning;
            return true;
        }
    }
}
