/*
 * Models a deployment machine as an aggregate whose identity, name, slug, disabled flag and policy
 * are ordinary properties. Its endpoint, health, architecture and container flag are forwarded to
 * a JsonColumn supplied by the subclass. State changes go through Change*, Online, Offline, Enable
 * and Disable methods. Creating, changing the endpoint and deleting raise domain events. Many
 * read-only properties derive status text, upgrade flags and identifiers from the endpoint and
 * health. The machine also contributes deployment variables, maps the endpoint's related documents
 * to model types, and compares equal by case-insensitive Id.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Diagnostics.CodeAnalysis;
using Newtonsoft.Json;
using NodaTime;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Tenants;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Machines.Endpoints;
using Octopus.Core.Model.Machines.Events;
using Octopus.Core.Model.Variables;
using Octopus.Core.Resources.Machines.Events;
using Octopus.Core.Validation;
using Octopus.Data.Model;
using Octopus.Data.Model.Cloning;
using CalvaDor.Extensibility.Sashimi.Server.Contracts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Variables;
using Octopus.Variables.Special;
using Octopus.Versioning;
using Endpoint = CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints.Endpoint;

 namespace Octopus.Core.Model.Machines
{
    public abstract class Machine : Aggregate, IContributeVariables, IDocument<string>, IDocument, IEquatable<Machine>, IRelatedDocuments, ICanChangeSpace, ICanChangeSlug
    {
        /// <summary>
        /// Every property marked NotMapped reads and writes through this column, so the subclass
        /// must have the column available before the creation constructor calls ChangeEndpoint.
        /// </summary>
        protected abstract JsonColumn Json { get; }

        public string OperatingSystem { get; private set; } = OperatingSystemDetails.UnknownValue;
        public string ShellName { get; private set; } = OperatingSystemDetails.UnknownValue;
        public string ShellVersion { get; private set; } = OperatingSystemDetails.UnknownValue;

        /// <summary>
        /// The deserialization path assigns fields directly, skipping validation and raising no
        /// events.
        /// </summary>
        [JsonConstructor]
        protected Machine(SpaceId spaceId, string id, string name, string slug)
        {
            SpaceId = spaceId;
            Id = id;
            Name = name;
            Slug = slug;
        }

        /// <summary>
        /// The creation path validates the name and slug, sets the endpoint (which raises an
        /// endpoint-changed event) and then raises the created event. Consumers therefore see the
        /// endpoint change before the creation.
        /// </summary>
        protected Machine(
            SpaceId spaceId,
            string id,
            string name,
            string slug,
            Endpoint endpoint,
            bool isDisabled,
            bool skipInitialHealthCheck)
        {
            SpaceId = spaceId;
            Id = id;
            ChangeName(name);
            ChangeSlug(slug);
            ChangeEndpoint(endpoint);
            IsDisabled = isDisabled;
            DomainEvents.Raise(new MachineCreatedDomainEvent(this, skipInitialHealthCheck));
        }

        public SpaceId SpaceId { get; private set; }

        public string Id { get; private set; }

        public string Name { get; private set; }

        [NotMapped]
        public Endpoint Endpoint
        {
            get => Json.Endpoint;
            private set => Json.Endpoint = value;
        }

        [ExportSkipped]
        [NotMapped]
        public MachineHealth? Health
        {
            get => Json.Health;
            private set => Json.Health = value;
        }

        public string Slug { get; private set; }

        public bool IsDisabled { get; private set; }

        public virtual string? MachinePolicyId { get; protected set; }

        [NotMapped]
        public string Architecture
        {
            get => Json.Architecture;
            private set => Json.Architecture = value;
        }

        [NotMapped]
        public bool? IsRunningInContainer
        {
            get => Json.IsRunningInContainer;
            private set => Json.IsRunningInContainer = value;
        }

        [JsonIgnore]
        public string? Thumbprint
        {
            // Returns null when the endpoint does not implement the thumbprint interface. The
            // Fingerprint property below works the same way.
            get => (Endpoint as IEndpointWithThumbprint)?.Thumbprint;
            private set { } //this is managed through the actual endpoint, so there's nothing to do here
        }
        
        [JsonIgnore]
        public string? Fingerprint
        {
            get => (Endpoint as IEndpointWithFingerprint)?.Fingerprint;
            private set { } //this is managed through the actual endpoint, so there's nothing to do here
        }
        
        [JsonIgnore]
        public string DeploymentTargetType
        {
            get => Endpoint.DeploymentTargetType.Id;
            private set { } //this is managed through the actual endpoint, so there's nothing to do here
        }

        [JsonIgnore]
        public bool IsInProcess => Endpoint.DeploymentTargetType == CloudRegionEndpoint.CloudRegionDeploymentTargetType;

        [JsonIgnore]
        public string StatusSummary
        {
            // The checks run in priority order. For example, a disabled machine whose health says
            // Unavailable still reports the disabled message, and an in-process target never shows
            // health text. Any status other than the four listed throws.
            get
            {
                if (IsDisabled)
                    return "This machine has been disabled.";

                if (IsInProcess)
                    return "This target is enabled.";

                // This upgrade message takes precedence over the normal online text, but only
                // while the status is Online or NeedsUpgradeCheck.
                if (UpgradeSuggested && (Health?.Status == MachineStatus.Online || Health?.Status == MachineStatus.NeedsUpgradeCheck))
                    return $"This machine is running an old version of Tentacle ({Health.Version}).";

                if (Health == null)
                    return "This machine was recently added. Please perform a health check.";

                switch (Health.Status)
                {
                    case MachineStatus.Online:
                    case MachineStatus.NeedsUpgradeCheck:
                        return "Octopus was able to successfully establish a connection with this machine on " +
                               Health.LastChecked.NormalFormatDateAndTimeWithSecondsWithTimeZone();

                    case MachineStatus.Unavailable:
                    case MachineStatus.CalamariNotFound:
                        return "There was a problem communicating with this machine (last checked: " +
                               Health.LastChecked.NormalFormatDateAndTimeWithSecondsWithTimeZone() + ")";

                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
        }

        [JsonIgnore]
        public bool UpgradeSuggested
        {
            get
            {
                // Only Tentacle endpoints qualify, and only for UpgradeRequired or
                // UpgradeAvailable. The UpgradeSuggested status is not counted here, although
                // CanBeUpgraded accepts it.
                if (Health?.UpgradeStatus == null)
                    return false;
                return Endpoint is ITentacleEndpoint &&
                       (Health.UpgradeStatus == Machines.UpgradeStatus.UpgradeRequired ||
                        Health.UpgradeStatus == Machines.UpgradeStatus.UpgradeAvailable);
            }
        }

        [JsonIgnore]
        public bool CanBeUpgraded
        {
            get
            {
                // Unlike UpgradeSuggested, this check does not require a Tentacle endpoint. A lock
                // on the endpoint overrides any upgrade status.
                if (Health?.UpgradeStatus == null)
                    return false;
                if (Endpoint.GetUpgradeLocked())
                    return false;
                return Health.UpgradeStatus == Machines.UpgradeStatus.UpgradeRequired ||
                       Health.UpgradeStatus == Machines.UpgradeStatus.UpgradeAvailable ||
                       Health.UpgradeStatus == Machines.UpgradeStatus.UpgradeSuggested;
            }
        }

        /// <summary>
        /// In-process targets always report true, even when there is no health record.
        /// </summary>
        [JsonIgnore]
        public bool HasLatestCalamari => (Health?.HasLatestCalamari ?? false) || IsInProcess;

        [JsonIgnore]
        public bool UpgradeRequired
        {
            get
            {
                // This check is gated on the reported version being known rather than on the
                // upgrade status being set. UpgradeAvailable below uses the same gate.
                if (Health?.Version == null)
                    return false;
                
                return Health.UpgradeStatus == Machines.UpgradeStatus.UpgradeRequired;
            }
        }

        [JsonIgnore]
        public bool UpgradeAvailable
        {
            get
            {
                if (Health?.Version == null)
                    return false;
                
                return Health.UpgradeStatus == Machines.UpgradeStatus.UpgradeAvailable;
            }
        }

        /// <summary>
        /// The Select is lazy, so a document type with no mapping throws only when the sequence is
        /// enumerated.
        /// </summary>
        [JsonIgnore]
        public virtual IEnumerable<(string, Type)> RelatedDocuments =>
            Endpoint.GetRelatedDocuments().Select(ConvertRelatedDocument);

        public void ChangeSpaceId(SpaceId spaceId)
        {
            SpaceId = spaceId;
        }

        [MemberNotNull(nameof(Slug))]
        public void ChangeSlug(string slug)
        {
            Ensure.SlugIsValid(slug);
            Slug = slug;
        }

        [MemberNotNull(nameof(Name))]
        public void ChangeName(string name)
        {
            Ensure.NameIsValid(name, "Name");
            // Validation runs on the untrimmed input, and then the trimmed value is stored.
            Name = name.Trim();
        }

        [MemberNotNull(nameof(Endpoint))]
        public void ChangeEndpoint(Endpoint endpoint)
        {
            // The previous endpoint is read from the column before it is overwritten, so the event
            // can carry both values. In the creation constructor this is whatever the new column
            // holds.
            var previousEndpoint = Json.Endpoint;
            Endpoint = endpoint;
            DomainEvents.Raise(new MachineEndpointChangedDomainEvent(this, previousEndpoint));
        }

        /// <summary>
        /// Keeps the known version, upgrade and Calamari details, stamps the check time in UTC, and
        /// clears UnavailableSince. Because of that, the next Offline call starts a new
        /// unavailability period.
        /// </summary>
        public void Online(MachineStatus status)
        {
            Health = new MachineHealth(
                status,
                Health?.Version,
                Health?.UpgradeStatus ?? UpgradeStatus.NoUpgrades,
                Health?.HasLatestCalamari ?? false,
                DateTimeOffset.UtcNow,
                Health?.CertificateSignatureAlgorithm,
                null,
                Health?.DotNetFrameworkDescription,
                Health?.Precheck);
        }

        public void Online(MachineStatus status,
                           IVersion version,
                           UpgradeStatus upgradeStatus,
                           bool hasLatestCalamari,
                           string certificateHashAlgorithm,
                           string dotNetFrameworkDescription,
                           MachinePrecheck? precheck)
        {
            // Replaces the health record entirely with freshly reported values, and also clears
            // UnavailableSince.
            Health = new MachineHealth(
                status, 
                version, 
                upgradeStatus, 
                hasLatestCalamari, 
                DateTimeOffset.UtcNow, 
                certificateHashAlgorithm,
                null,
                dotNetFrameworkDescription,
                precheck);
        }

        public void UpdateOperatingSystemDetails(OperatingSystemDetails operatingSystemDetails)
        {
            OperatingSystem = operatingSystemDetails.Name;
            ShellName = operatingSystemDetails.ShellName;
            ShellVersion = operatingSystemDetails.ShellVersion;
            // The OS and shell are stored on the machine itself, while architecture and the
            // container flag go into the JSON column.
            Architecture = operatingSystemDetails.Architecture;
            IsRunningInContainer = operatingSystemDetails.IsRunningInContainer;
        }

        /// <summary>
        /// UnavailableSince keeps its first value across repeated outages. For example, Offline at
        /// 10:00 and again at 10:05 leaves it at 10:00 while LastChecked becomes 10:05. The
        /// precheck is dropped, and a missing .NET description becomes "Unknown".
        /// </summary>
        public void Offline(Instant now)
        {
            Health = new MachineHealth(
                MachineStatus.Unavailable,
                Health?.Version,
                Health?.UpgradeStatus ?? UpgradeStatus.NoUpgrades,
                Health?.HasLatestCalamari ?? false,
                now.ToDateTimeOffset(),
                Health?.CertificateSignatureAlgorithm,
                Health?.UnavailableSince ?? now.ToDateTimeOffset(),
                Health?.DotNetFrameworkDescription ?? "Unknown",
                null);
        }

        public void Disable()
        {
            IsDisabled = true;
        }

        public void Enable()
        {
            IsDisabled = false;
        }

        public void ChangeMachinePolicy(string machinePolicyId)
        {
            MachinePolicyId = machinePolicyId;
        }

        static (string, Type) ConvertRelatedDocument((string, DocumentType) relatedDocument)
        {
            return (relatedDocument.Item1, ConvertDocumentType(relatedDocument.Item2));
        }

        /// <summary>
        /// Only accounts, certificates, proxies and worker pools are supported; any other document
        /// type throws.
        /// </summary>
        static Type ConvertDocumentType(DocumentType documentType)
        {
            return documentType switch
                   {
                   DocumentType.Account => typeof(Accounts.Spaces.SpaceAccount),
                   DocumentType.Certificate => typeof(Certificate),
                   DocumentType.Proxy => typeof(Proxy),
                   DocumentType.WorkerPool => typeof(WorkerPools.WorkerPool),
                   _ => throw new ArgumentOutOfRangeException(nameof(documentType), documentType, null)
                   };
        }

        public virtual void ContributeVariables(VariableCollection variables)
        {
            variables.Add(SpecialVariables.Machine.Id, Id);
            variables.Add(SpecialVariables.Machine.Name, Name);

            // These values are environment-variable substitution expressions rather than resolved
            // paths.
            variables.Add(SpecialVariables.Tentacle.Agent.ApplicationDirectoryPath, "#{env:TentacleApplications}");
            variables.Add(SpecialVariables.Tentacle.Agent.InstanceName, "#{env:TentacleInstanceName}");
            variables.Add(SpecialVariables.Tentacle.Agent.ProgramDirectoryPath,
                          "#{env:TentacleProgramDirectoryPath}");

            variables.Add(SpecialVariables.Machine.CommunicationStyle.Name, Endpoint.DeploymentTargetType.ToCommunicationStyle().ToString());

            variables.Add(SpecialVariables.Machine.DeploymentTargetType.Name, Endpoint.DeploymentTargetType.Id);

            // A variable flagged ContributeIfNotPresent is skipped when a variable with the same
            // name already exists. Every other variable is added, each under a new GUID as its
            // declaration ID.
            foreach (var variable in Endpoint.ContributeVariables())
                if (!variable.ContributeIfNotPresent || !variables.Any(v => v.Name == variable.Name))
                    variables.Add(new Octopus.Variables.VariableDeclaration(Guid.NewGuid().ToString(), variable.Name, variable.Value, variable.Type));
        }

        public override void RaiseDeleted()
        {
            // The guard makes repeated calls raise the deletion events only once per aggregate.
            if (DomainEvents.Any(e => e is MachineDeletedDomainEvent)) return;

            DomainEvents.Raise(new MachineDeletedDomainEvent(this));

            DomainEvents.Raise(
                new SomethingHappenedToAMachineDomainEvent(this, MachineEventType.MachineDeleted));
        }

        public override string ToString()
        {
            return Name ?? "<unnamed machine>";
        }

        public bool Equals(Machine? other)
        {
            if (other == null) return false;

            if (ReferenceEquals(this, other)) return true;

            // Machines with Ids differing only in case are equal here. GetHashCode uses the same
            // case-insensitive comparer, so hashing stays consistent with this method.
            return string.Equals(Id, other.Id, StringComparison.OrdinalIgnoreCase);
        }

        public override bool Equals(object? obj)
        {
            if (obj == null) return false;

            if (ReferenceEquals(this, obj)) return true;

            // The object overload also requires the same runtime type, whereas the typed overload
            // compares Ids only.
            if (obj.GetType() != GetType()) return false;

            return Equals((Machine) obj);
        }

        public override int GetHashCode()
        {
            return Id == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(Id);
        }
    }
}
