/*
 * Persists a per-space machine policy. Id, name, default flag, space and row version are columns,
 * while the description, the six nested policies and five Halibut connection timeouts share one
 * JSON record. Each wrapper setter replaces that record with a `with` copy, so the entity holds a
 * new record instance after every change. The public constructor seeds the timeouts from
 * HalibutTimeoutsAndLimits, and ApplyTo copies them onto a Halibut ServiceEndPoint. The
 * configuration class maps the JSON record through an injected converter and comparer and marks
 * DataVersion as a row version.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations.Schema;
using Halibut;
using Halibut.Diagnostics;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Newtonsoft.Json;
using Octopus.Core.Model.Environments;
using Octopus.Core.Persistence.Database.ValueConverters;
using Octopus.Core.Resources;
using Octopus.Data.Model;
using Octopus.Data.Model.Cloning;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Model.Policies
{
    [DisplayName("Machine Policy")]
    [UniqueConstraint("MachinePolicyNameUniquePerSpace", "A Machine Policy with this name already exists. Please choose a different name.",
        nameof(Name), "SpaceId")]
    public class MachinePolicy : IDocument, ICanChangeSpace, ICanBeFullTableCached, IHaveDataVersion
    {
        public const string DefaultMachinePolicyId = "MachinePolicies-1";
        /// <summary>
        /// Names the protected Json property so the EF configuration can map it by string.
        /// </summary>
        public const string JsonPropertyName = "Json";

        /// <summary>
        /// Deserialization uses this constructor. It creates an empty JsonColumns so the wrapper
        /// properties always have a record to read, and the public constructor chains to it before
        /// filling in timeouts.
        /// </summary>
        [JsonConstructor]
        protected MachinePolicy()
        {
            Json = new JsonColumns();
        }

        public MachinePolicy(string id, SpaceId spaceId, HalibutTimeoutsAndLimits halibutTimeoutsAndLimits) : this()
        {
            Id = id;
            SpaceId = spaceId;

            // Writes straight into the record created by this() instead of going through the
            // with-copy setters. Three names differ: RetryListeningSleepInterval becomes
            // ConnectionRetrySleepInterval, ConnectionErrorRetryTimeout becomes
            // ConnectionRetryTimeLimit, and TcpClientConnectTimeout becomes
            // ConnectionConnectTimeout. ApplyTo maps them back the same way.
            Json.PollingRequestQueueTimeout = halibutTimeoutsAndLimits.PollingRequestQueueTimeout;
            Json.ConnectionRetrySleepInterval = halibutTimeoutsAndLimits.RetryListeningSleepInterval;
            Json.ConnectionRetryCountLimit = halibutTimeoutsAndLimits.RetryCountLimit;
            Json.ConnectionRetryTimeLimit = halibutTimeoutsAndLimits.ConnectionErrorRetryTimeout;
            Json.ConnectionConnectTimeout = halibutTimeoutsAndLimits.TcpClientConnectTimeout;
        }

        public string Id { get; private set; }
        public string Name { get; set; }

        [NotMapped]
        public string Description
        {
            get => Json.Description;
            // `with` makes a shallow copy of the record with one member changed and assigns it
            // back. The nested policy objects are shared between the old and new record, not
            // cloned.
            set => Json = Json with { Description = value };
        } 
        public bool IsDefault { get; set; }
        public SpaceId SpaceId { get; private set; }

        /// <summary>
        /// The getter returns the live nested object. Changing its members changes the current
        /// record in place without going through the setter.
        /// </summary>
        [NotMapped]
        public MachineHealthCheckPolicy MachineHealthCheckPolicy
        {
            get => Json.MachineHealthCheckPolicy;
            set => Json = Json with { MachineHealthCheckPolicy = value };
        }

        [NotMapped]
        public MachineConnectivityPolicy MachineConnectivityPolicy
        {
            get => Json.MachineConnectivityPolicy;
            set => Json = Json with { MachineConnectivityPolicy = value };
        }

        [NotMapped]
        public MachineCleanupPolicy MachineCleanupPolicy
        {
            get => Json.MachineCleanupPolicy;
            set => Json = Json with { MachineCleanupPolicy = value };
        }
        
        [NotMapped]
        public MachineUpdatePolicy MachineUpdatePolicy
        {
            get => Json.MachineUpdatePolicy;
            set => Json = Json with { MachineUpdatePolicy = value };
        }

        [NotMapped]
        public MachineRpcCallRetryPolicy MachineRpcCallRetryPolicy
        {
            get => Json.MachineRpcCallRetryPolicy;
            set => Json = Json with { MachineRpcCallRetryPolicy = value };
        }

        [NotMapped]
        public MachinePackageCacheRetentionPolicy MachinePackageCacheRetentionPolicy
        {
            get => Json.MachinePackageCacheRetentionPolicy;
            set => Json = Json with { MachinePackageCacheRetentionPolicy = value };
        }

        [NotMapped]
        public TimeSpan PollingRequestQueueTimeout
        {
            get => Json.PollingRequestQueueTimeout;
            set => Json = Json with { PollingRequestQueueTimeout = value };
        }

        [NotMapped]
        public TimeSpan ConnectionRetrySleepInterval
        {
            get => Json.ConnectionRetrySleepInterval;
            set => Json = Json with { ConnectionRetrySleepInterval = value };
        }

        [NotMapped]
        public int ConnectionRetryCountLimit
        {
            get => Json.ConnectionRetryCountLimit;
            set => Json = Json with { ConnectionRetryCountLimit = value };
        }

        [NotMapped]
        public TimeSpan ConnectionRetryTimeLimit
        {
            get => Json.ConnectionRetryTimeLimit;
            set => Json = Json with { ConnectionRetryTimeLimit = value };
        }

        [NotMapped]
        public TimeSpan ConnectionConnectTimeout
        {
            get => Json.ConnectionConnectTimeout;
            set => Json = Json with { ConnectionConnectTimeout = value };
        }
        
        /// <summary>
        /// Configured below as a database row version, so its value comes from the database. null!
        /// only quiets nullable warnings until it is loaded.
        /// </summary>
        [ExcludeFromAuditDiff]
        public byte[] DataVersion { get; private set; } = null!;
        
        /// <summary>
        /// Protected so EF can map it by name. Both constructors leave it non-null, because the
        /// public one chains to the protected one.
        /// </summary>
        protected JsonColumns Json { get; set; } = null!;

        public void ChangeSpaceId(SpaceId spaceId)
        {
            SpaceId = spaceId;
        }

        /// <summary>
        /// Null and any unlisted style return false. Only passive and active Tentacle, SSH and the
        /// Kubernetes agent return true; for example, AzureWebApp gives false and Ssh gives true.
        /// </summary>
        public static bool CanHaveAMachinePolicy(CommunicationStyle? communicationStyle)
        {
            if (communicationStyle == null)
                return false;

            return communicationStyle switch
            {
                CommunicationStyle.None => false,
                CommunicationStyle.AzureWebApp => false,
                CommunicationStyle.AzureCloudService => false,
                CommunicationStyle.TentaclePassive => true,
                CommunicationStyle.TentacleActive => true,
                CommunicationStyle.Ssh => true,
                CommunicationStyle.KubernetesAgent => true,
                _ => false,
            };
        }

        /// <summary>
        /// Overwrites the endpoint's five timeout and retry values with this policy's values,
        /// reversing the name mapping used in the public constructor.
        /// </summary>
        public void ApplyTo(ServiceEndPoint serviceEndPoint)
        {
            serviceEndPoint.PollingRequestQueueTimeout = PollingRequestQueueTimeout;
            serviceEndPoint.RetryListeningSleepInterval = ConnectionRetrySleepInterval;
            serviceEndPoint.RetryCountLimit = ConnectionRetryCountLimit;
            serviceEndPoint.ConnectionErrorRetryTimeout = ConnectionRetryTimeLimit;
            serviceEndPoint.TcpClientConnectTimeout = ConnectionConnectTimeout;
        }

        /// <summary>
        /// Defaults: each nested policy starts new, package cache retention uses its
        /// CreateDefaultPolicy, and all timeouts and the retry count are zero until the public
        /// constructor or a setter fills them.
        /// </summary>
        protected internal record JsonColumns : IDeepCloneable<JsonColumns>
        {
            public string? Description { get; set; }
            public MachineHealthCheckPolicy MachineHealthCheckPolicy { get; set; } = new();
            public MachineConnectivityPolicy MachineConnectivityPolicy { get; set; } = new();
            public MachineCleanupPolicy MachineCleanupPolicy { get; set; } = new();
            public MachineUpdatePolicy MachineUpdatePolicy { get; set; } = new();
            public MachineRpcCallRetryPolicy MachineRpcCallRetryPolicy { get; set; } = new();
            public MachinePackageCacheRetentionPolicy MachinePackageCacheRetentionPolicy { get; set; } = MachinePackageCacheRetentionPolicy.CreateDefaultPolicy();
            public TimeSpan PollingRequestQueueTimeout { get; set; }
            public TimeSpan ConnectionRetrySleepInterval { get; set; }
            public int ConnectionRetryCountLimit { get; set; }
            public TimeSpan ConnectionRetryTimeLimit { get; set; }
            public TimeSpan ConnectionConnectTimeout { get; set; }

            /// <summary>
            /// Unlike `with`, this clones every nested policy, so the copy shares no mutable policy
            /// object with the original. Description and the value-typed timeouts are copied as
            /// they are.
            /// </summary>
            public JsonColumns DeepClone() => new()
            {
                Description = Description,
                MachineHealthCheckPolicy = MachineHealthCheckPolicy.DeepClone(),
                MachineConnectivityPolicy = MachineConnectivityPolicy.DeepClone(),
                MachineCleanupPolicy = MachineCleanupPolicy.DeepClone(),
                MachineUpdatePolicy = MachineUpdatePolicy.DeepClone(),
                MachineRpcCallRetryPolicy = MachineRpcCallRetryPolicy.DeepClone(),
                MachinePackageCacheRetentionPolicy = MachinePackageCacheRetentionPolicy.DeepClone(),
                PollingRequestQueueTimeout = PollingRequestQueueTimeout,
                ConnectionRetrySleepInterval = ConnectionRetrySleepInterval,
                ConnectionRetryCountLimit = ConnectionRetryCountLimit,
                ConnectionRetryTimeLimit = ConnectionRetryTimeLimit,
                ConnectionConnectTimeout = ConnectionConnectTimeout
            };
        }
    }

    internal class MachinePolicyEntityTypeConfiguration : IEntityTypeConfiguration<MachinePolicy>
    {
        private JsonValueConverter<MachinePolicy.JsonColumns> jsonValueConverter;
        private JsonValueComparer<MachinePolicy.JsonColumns> jsonValueComparer;
        
        public MachinePolicyEntityTypeConfiguration(JsonValueConverter<MachinePolicy.JsonColumns> jsonValueConverter, JsonValueComparer<MachinePolicy.JsonColumns> jsonValueComparer)
        {
            this.jsonValueConverter = jsonValueConverter;
            this.jsonValueComparer = jsonValueComparer;
        }
        
        public void Configure(EntityTypeBuilder<MachinePolicy> builder)
        {
            builder.Property(MachinePolicy.JsonPropertyName)
                .HasConversion(jsonValueConverter, jsonValueComparer);
            // The database regenerates the row version on each update, but with
            // IsConcurrencyToken(false) EF does not compare it when saving, so an out-of-date
            // DataVersion does not make an update fail.
            builder.Property(x => x.DataVersion).IsRowVersion().IsConcurrencyToken(false);
        }
    }
    
    /// <summary>
    /// Retries are enabled by default, with 2.5 minutes (150 seconds) for both the normal and the
    /// health check retry durations.
    /// </summary>
    public class MachineRpcCallRetryPolicy : IDeepCloneable<MachineRpcCallRetryPolicy>
    {
        public bool Enabled { get; set; } = true;
        public TimeSpan RetryDuration { get; set; } = TimeSpan.FromMinutes(2.5);
        public TimeSpan HealthCheckRetryDuration { get; set; } = TimeSpan.FromMinutes(2.5);

        public MachineRpcCallRetryPolicy DeepClone() => new()
        {
            Enabled = Enabled, 
            RetryDuration = RetryDuration, 
            HealthCheckRetryDuration = HealthCheckRetryDuration
        };
    }

    /// <summary>
    /// A script run type and an optional script body; the health check policy keeps one of these
    /// per shell.
    /// </summary>
    public class MachineScriptPolicy : IDeepCloneable<MachineScriptPolicy>
    {
        public MachineScriptPolicyRunType RunType { get; set; }
        public string? ScriptBody { get; set; }

        public MachineScriptPolicy DeepClone() => new()
        {
            RunType = RunType,
            ScriptBody = ScriptBody
        };
    }

    /// <summary>
    /// How and when machines are health checked: the script run for each shell, and either an
    /// interval or a cron expression (read in its timezone) for scheduling.
    /// </summary>
    public class MachineHealthCheckPolicy : IDeepCloneable<MachineHealthCheckPolicy>
    {
        public MachineScriptPolicy PowerShellHealthCheckPolicy { get; set; } = new();
        public MachineScriptPolicy BashHealthCheckPolicy { get; set; } = new();

        /// <summary>
        /// Null when the checks are scheduled by cron instead; the default is one day.
        /// </summary>
        public TimeSpan? HealthCheckInterval { get; set; } = TimeSpan.FromDays(1);
        public string? HealthCheckCron { get; set; }
        public string? HealthCheckCronTimezone { get; set; }
        public HealthCheckType HealthCheckType { get; set; }

        /// <summary>
        /// The script policies are cloned; every other member is immutable and copied.
        /// </summary>
        public MachineHealthCheckPolicy DeepClone() => new()
        {
            PowerShellHealthCheckPolicy = PowerShellHealthCheckPolicy?.DeepClone()!,
            BashHealthCheckPolicy = BashHealthCheckPolicy?.DeepClone()!,
            HealthCheckInterval = HealthCheckInterval,
            HealthCheckCron = HealthCheckCron,
            HealthCheckCronTimezone = HealthCheckCronTimezone,
            HealthCheckType = HealthCheckType
        };
    }

    /// <summary>
    /// When Calamari, Tentacle and the Kubernetes agent are updated on the policy's machines, and
    /// the account Tentacle updates use.
    /// </summary>
    public class MachineUpdatePolicy : IDeepCloneable<MachineUpdatePolicy>
    {
        public CalamariUpdateBehavior CalamariUpdateBehavior { get; set; }
        public TentacleUpdateBehavior TentacleUpdateBehavior { get; set; }
        public KubernetesAgentUpdateBehavior KubernetesAgentUpdateBehavior { get; set; }
        public string? TentacleUpdateAccountId { get; set; }

        public MachineUpdatePolicy DeepClone() => new()
        {
            CalamariUpdateBehavior = CalamariUpdateBehavior,
            TentacleUpdateBehavior = TentacleUpdateBehavior,
            KubernetesAgentUpdateBehavior = KubernetesAgentUpdateBehavior,
            TentacleUpdateAccountId = TentacleUpdateAccountId
        };
    }
}
