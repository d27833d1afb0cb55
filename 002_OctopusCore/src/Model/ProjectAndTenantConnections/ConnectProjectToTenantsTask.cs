/*
 * Tracks one request to connect a project to a set of tenants, each with its own deployment
 * environments, and records how each tenant's connection ended. The constructor groups the
 * requested pairs by tenant and starts the task in progress. Callers then take the pending tenants
 * from Unprocessed and report each one through MarkConnected or MarkFailed. Once no tenant is left
 * pending, the task moves itself to Completed. The user, request and outcome sets live in one
 * JsonData object that the properties read and write, while the ids and state are ordinary
 * properties. TimePasses raises a domain event that carries the task itself.
 */
using Newtonsoft.Json;
using Octopus.Core.Features.Projects.MessageContracts;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Data.Model;
using Octopus.Data.Model.Cloning;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Extensions;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;
using CalvaDor.MessageContracts.Features.Users;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel.DataAnnotations.Schema;
using Octopus.Core.Features.Projects.Bff.MessageContracts;

namespace Octopus.Core.Model.ProjectAndTenantConnections
{
    public class ConnectProjectToTenantsTask : Aggregate, IId<ConnectProjectToTenantsTaskId>, ICanBePersisted, IMayHaveSpace, IBusinessProcess
    {
        public const string JsonPropertyName = "Json";

        /// <summary>
        /// Newtonsoft uses this constructor when deserializing. The public constructor chains to
        /// it, so Json exists before the wrapper properties assign through it; without it those
        /// setters would throw a NullReferenceException.
        /// </summary>
        [JsonConstructor]
        protected ConnectProjectToTenantsTask()
        {
            Json = new JsonData();
        }

        public ConnectProjectToTenantsTask(
            ConnectProjectToTenantsTaskId id,
            Project project,
            IEnumerable<(Tenant tenant, StaticDeploymentEnvironment[] environments)> connections,
            UserId userId) : this()
        {
            Id = id;
            ProjectId = project.Id.ToProjectId();
            SpaceId = project.SpaceId;
            UserId = userId;
            BusinessProcessState = BusinessProcessState.InProgress;
            CompletedConnections = new();
            FailedConnections = new();
            // Pairs for the same tenant are merged into one entry. For example, (T, [E1]) and (T,
            // [E2]) become T → [E1, E2], so each tenant appears only once as a key.
            RequestedConnections = connections.GroupBy(c => c.tenant.Id.ToTenantId())
                                              .ToDictionary(group => group.Key,
                                                            group => group.SelectMany(c => c.environments)
                                                                 .Select(e => e.Id.ToDeploymentEnvironmentId())
                                                                 .ToReferenceCollection());
        }

        public ConnectProjectToTenantsTaskId Id { get; private set; }
        public SpaceId SpaceId { get; private set; }
        public BusinessProcessState BusinessProcessState { get; private set; }
        public ProjectId ProjectId { get; private set; }
        /// <summary>
        /// This and the following NotMapped properties are views over Json. They are stored only
        /// through the serialized Json property.
        /// </summary>
        [NotMapped]
        public UserId UserId
        {
            get => Json.UserId;
            private set => Json.UserId = value;
        }

        [NotMapped]
        public Dictionary<TenantId, ReferenceCollection<DeploymentEnvironmentId>> RequestedConnections
        {
            get => Json.RequestedConnections;
            private set => Json.RequestedConnections = value;
        }

        [NotMapped]
        public ReferenceCollection<TenantId> CompletedConnections
        {
            get => Json.CompletedConnections;
            private set => Json.CompletedConnections = value;
        }

        [NotMapped]
        public ReferenceCollection<TenantId> FailedConnections
        {
            get => Json.FailedConnections;
            private set => Json.FailedConnections = value;
        }
        
        /// <summary>
        /// The null! initializer is never observed, because both constructors assign a fresh
        /// JsonData.
        /// </summary>
        protected JsonData Json { get; set; } = null!;

        /// <summary>
        /// The event only carries this task; the now argument is not put on it.
        /// </summary>
        public void TimePasses(DateTimeOffset now)
        {
            var timePassedEvent = new ConnectProjectToTenantsTaskTimePassedDomainEvent(this);
            DomainEvents.Raise(timePassedEvent);
        }

        /// <summary>
        /// Returns requested tenants found in neither the completed nor the failed set. With
        /// requested {A, B, C}, completed {A} and failed {B}, only C is yielded. The query is lazy
        /// and is re-evaluated each time it is enumerated.
        /// </summary>
        public IEnumerable<NewTenantEnvironments> Unprocessed()
        {
            return RequestedConnections.Where(c => !CompletedConnections.Contains(c.Key))
                .Where(c => !FailedConnections.Contains(c.Key))
                .Select(c => new NewTenantEnvironments(c.Key, c.Value.ToReadOnlyReferenceCollection()));
        }

        public void MarkConnected(Tenant tenant)
        {
            MarkConnected(tenant.Id.ToTenantId());
        }

        /// <summary>
        /// Recording comes before the check, so marking the last pending tenant is what completes
        /// the task. A tenant id that was never requested is still added, but it leaves Unprocessed
        /// unchanged.
        /// </summary>
        public void MarkConnected(TenantId tenantId)
        {
            CompletedConnections.Add(tenantId);
            if (Unprocessed().None())
            {
                Complete();
            }
        }

        public void MarkFailed(Tenant tenant)
        {
            MarkFailed(tenant.Id.ToTenantId());
        }

        /// <summary>
        /// A failed tenant counts as processed, so the task still reaches Completed when every
        /// connection fails.
        /// </summary>
        public void MarkFailed(TenantId tenantId)
        {
            FailedConnections.Add(tenantId);
            if (Unprocessed().None())
            {
                Complete();
            }
        }

        /// <summary>
        /// This is also public, so a caller can set Completed while tenants are still pending.
        /// </summary>
        public void Complete()
        {
            BusinessProcessState = BusinessProcessState.Completed;
        }

        /// <summary>
        /// DeepClone gives a copy that shares no collection with the original: the dictionary and
        /// each reference collection are rebuilt or cloned, while UserId is assigned as-is.
        /// </summary>
        public class JsonData : IDeepCloneable<JsonData>
        {
            public UserId UserId { get; set; } = null!;
            public Dictionary<TenantId, ReferenceCollection<DeploymentEnvironmentId>> RequestedConnections { get; set; } = null!;
            public ReferenceCollection<TenantId> CompletedConnections { get; set; } = null!;
            public ReferenceCollection<TenantId> FailedConnections { get; set; } = null!;

            public JsonData DeepClone()
                => new()
                {
                    UserId = UserId,
                    RequestedConnections = RequestedConnections.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.Clone()),
                    CompletedConnections = CompletedConnections.Clone(),
                    FailedConnections = FailedConnections.Clone()
                };
        }
    }
}
