/*
 * Holds the state shared by machines that run executions: identity, endpoint, health, version,
 * policy and host details, all set through constructors or Offline. Identity is the Id alone,
 * compared ignoring case, so two machines with the same Id but different names are equal here and
 * hash alike. Subclasses chain to the protected copy constructor, which deep-clones the endpoint,
 * version and precheck and copies the rest directly.
 */
using System;
using Octopus.Core.ExecutionsV2.Infrastructure.Cloners;
using Octopus.Core.ExecutionsV2.Machines.Endpoints;
using Octopus.Data.Model.Cloning;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using Octopus.Versioning.Semver;

namespace Octopus.Core.ExecutionsV2.Machines
{
    [GenerateIDeepCloneable]
    public abstract partial class ExecutionsMachine : IEquatable<ExecutionsMachine>, IDeepCloneable<ExecutionsMachine>
    {
        /// <summary>
        /// Each concrete subclass returns its own type, built through its copy constructor, which
        /// chains to the protected one below.
        /// </summary>
        public abstract ExecutionsMachine DeepClone();

        protected ExecutionsMachine()
        {
        }

        /// <summary>
        /// Stores the arguments as given, without validation. Endpoint and version may be null here
        /// even though the subclass constructors take them as non-nullable.
        /// </summary>
        protected ExecutionsMachine(
            string id,
            string name,
            ExecutionsEndpoint? endpoint,
            bool isInProcess,
            bool isDisabled,
            SemanticVersion? version,
            ExecutionsMachineStatus? healthStatus,
            DateTimeOffset? healthLastChecked,
            ExecutionsMachinePolicyId machinePolicyId,
            string? slug,
            bool? isRunningInContainer,
            string? operatingSystem,
            string? architecture,
            MachinePrecheck? precheck
        )
        {
            Id = id;
            Name = name;
            Endpoint = endpoint;
            IsInProcess = isInProcess;
            IsDisabled = isDisabled;
            Version = version;
            HealthStatus = healthStatus;
            HealthLastChecked = healthLastChecked;
            MachinePolicyId = machinePolicyId;
            Slug = slug;
            IsRunningInContainer = isRunningInContainer;
            OperatingSystem = operatingSystem;
            Architecture = architecture;
            Precheck = precheck;
        }

        public string Id { get; private set; }
        public string Name { get; private set; }
        public ExecutionsEndpoint? Endpoint { get; private set; }
        public bool IsInProcess { get; private set; }
        public bool IsDisabled { get; private set; }
        public SemanticVersion? Version { get; private set; }
        public ExecutionsMachineStatus? HealthStatus { get; private set; }
        public DateTimeOffset? HealthLastChecked { get; private set; }
        public ExecutionsMachinePolicyId MachinePolicyId { get; private set; }

        public bool Equals(ExecutionsMachine? other)
        {
            if (other is null)
            {
                return false;
            }
            if (ReferenceEquals(this, other))
            {
                return true;
            }
            // Uses an ordinal ignore-case match, so "Tentacle-01" equals "TENTACLE-01".
            return string.Equals(Id, other.Id, StringComparison.OrdinalIgnoreCase);
        }

        public override bool Equals(object? obj)
        {
            if (obj is null) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Requires the exact runtime type before comparing Ids.
            if (obj.GetType() != GetType()) return false;
            return Equals((ExecutionsMachine)obj);
        }

        public override int GetHashCode()
        {
            // Uses the same ignore-case comparer as Equals, so Ids that differ only in case hash
            // alike. A null Id hashes to 0.
            return Id == null! ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(Id);
        }

        public string? Slug { get; private set; }

        public bool? IsRunningInContainer { get; private set; }

        public string? OperatingSystem { get; private set; }

        public string? Architecture { get; private set; }

        public MachinePrecheck? Precheck { get; private set; }


        /// <summary>
        /// Stamps the check time from the given instant, converted to a DateTimeOffset, and sets
        /// the status to Offline. No other field changes.
        /// </summary>
        public void Offline(NodaTime.Instant now)
        {
            HealthLastChecked = now.ToDateTimeOffset();
            HealthStatus = ExecutionsMachineStatus.Offline;
        }

        /// <summary>
        /// Endpoint, version and precheck get their own copies. Strings, enums, nullable values and
        /// the policy id are assigned directly.
        /// </summary>
        protected ExecutionsMachine(ExecutionsMachine source)
        {
            Id = source.Id;
            Name = source.Name;
            Endpoint = source.Endpoint?.DeepClone();
            IsInProcess = source.IsInProcess;
            IsDisabled = source.IsDisabled;
            Version = source.Version is not null ? SemanticVersionDeepCloner.DeepClone(source.Version) : null;
            HealthStatus = source.HealthStatus;
            HealthLastChecked = source.HealthLastChecked;
            MachinePolicyId = source.MachinePolicyId;
            Slug = source.Slug;
            IsRunningInContainer = source.IsRunningInContainer;
            OperatingSystem = source.OperatingSystem;
            Architecture = source.Architecture;
            Precheck = source.Precheck?.DeepClone();
        }
    }
}
