/*
 * Models an Argo CD gateway as an aggregate owned by a space. It holds a name, a gRPC client id,
 * health-check results, install details and an optional web UI address. It also keeps the
 * deployment environments and tenants it serves as sets of small id records. Callers change state
 * only through the Change, Add and Clear methods; only ChangeWebUIUri checks its input.
 * Registration changes no field and only raises a domain event through the aggregate's
 * DomainEvents.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using FluentValidation.Results;
using NodaTime;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Kubernetes.ArgoCD.Events;
using Octopus.Core.Model.Tenants;
using Octopus.Data.Model;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Extensions;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Kubernetes.ArgoCD;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;
using CalvaDor.MessageContracts.Grpc;

namespace Octopus.Core.Model.Kubernetes.ArgoCD
{
    /// <summary>
    /// The unique constraint rejects a second gateway with the same name within one space, with the
    /// given message.
    /// </summary>
    [Table("ArgoCDGateway")]
    [UniqueConstraint(
        "ArgoCDGateway_NamePerSpace",
        "An ArgoCDGateway with this name already exists. Please choose a different name.",
        "SpaceId",
        "Name")]
    [AuditName("Argo CD Gateway")]
    public class ArgoCDGateway : Aggregate, ICanChangeSpace, IDocument<ArgoCDGatewayId>
    {
        /// <summary>
        /// The sets hold records, which compare by value, so adding the same environment or tenant
        /// id twice leaves one entry.
        /// </summary>
        HashSet<ArgoCDGatewayEnvironment> environments = new();
        HashSet<ArgoCDGatewayTenant> tenants = new();

        public ArgoCDGateway(
            ArgoCDGatewayId id,
            SpaceId spaceId,
            string name,
            GrpcClientId grpcClientId
        )
        {
            Id = id;
            SpaceId = spaceId;
            Name = name;
            GrpcClientId = grpcClientId;
        }

        /// <summary>
        /// Same as the public constructor, but also sets the web UI address without the URL check
        /// that ChangeWebUIUri performs.
        /// </summary>
        protected ArgoCDGateway(
            ArgoCDGatewayId id,
            SpaceId spaceId,
            string name,
            GrpcClientId grpcClientId,
            string webUIUri
        ) : this(id, spaceId, name, grpcClientId)
        {
            WebUIUri = webUIUri;
        }

        public ArgoCDGatewayId Id { get; private set; }
        public SpaceId SpaceId { get; private set; }
        public string Name { get; private set; }
        public GrpcClientId GrpcClientId { get; private set; }
        public ArgoCDGatewayHealthStatus HealthStatus { get; private set; }
        public Instant? HealthLastChecked { get; private set; }
        public ServerTaskId? HealthCheckServerTaskId { get; private set; }
        public ArgoCDGatewayInstallDetails? InstallDetails { get; private set; }
        public string? WebUIUri { get; private set; }

        public IReadOnlySet<ArgoCDGatewayEnvironment> Environments
        {
            get => environments;
            // Copies the incoming sequence into a new set, so later Clear or Add calls change this
            // gateway's own copy and not the sequence that was passed in.
            private set
            {
                var set = new HashSet<ArgoCDGatewayEnvironment>();
                foreach (var environment in value) set.Add(environment);

                environments = set;
            }
        }

        public IReadOnlySet<ArgoCDGatewayTenant> Tenants
        {
            get => tenants;
            private set
            {
                var set = new HashSet<ArgoCDGatewayTenant>();
                foreach (var tenant in value) set.Add(tenant);

                tenants = set;
            }
        }

        /// <summary>
        /// Built from the set on each read and not mapped to a column, so it always matches the
        /// current environments.
        /// </summary>
        [NotMapped]
        public ReadOnlyReferenceCollection<DeploymentEnvironmentId> EnvironmentIds =>
            Environments.Select(e => e.DeploymentEnvironmentId).ToReadOnlyReferenceCollection();

        [NotMapped]
        public ReadOnlyReferenceCollection<TenantId> TenantIds =>
            Tenants.Select(e => e.TenantId).ToReadOnlyReferenceCollection();

        public void ChangeSpaceId(SpaceId spaceId)
        {
            SpaceId = spaceId;
        }

        /// <summary>
        /// ClearEnvironments and AddEnvironments are separate, so replacing the list means calling
        /// Clear first; Add alone only extends the set.
        /// </summary>
        public void ClearEnvironments()
        {
            environments.Clear();
        }

        public void AddEnvironments(IEnumerable<DeploymentEnvironmentBase> deploymentEnvironments)
        {
            foreach (var deploymentEnvironment in deploymentEnvironments)
                environments.Add(new ArgoCDGatewayEnvironment(deploymentEnvironment.Id.ToDeploymentEnvironmentId()));
        }

        public void ClearTenants()
        {
            tenants.Clear();
        }

        public void AddTenants(IEnumerable<Tenant> tenants)
        {
            foreach (var tenant in tenants) this.tenants.Add(new ArgoCDGatewayTenant(tenant.Id.ToTenantId()));
        }

        public void ChangeName(string name)
        {
            Name = name;
        }

        /// <summary>
        /// The status, check time and task id are always set together, so HealthLastChecked and
        /// HealthCheckServerTaskId describe the same check as HealthStatus.
        /// </summary>
        public void ChangeHealthStatus(
            ArgoCDGatewayHealthStatus status,
            Instant checkTime,
            ServerTaskId serverTaskId
        )
        {
            HealthStatus = status;
            HealthLastChecked = checkTime;
            HealthCheckServerTaskId = serverTaskId;
        }

        public void ChangeInstallDetails(ArgoCDGatewayInstallDetails details)
        {
            InstallDetails = details;
        }

        public void MarkAsRegistered()
        {
            DomainEvents.Raise(new ArgoCDGatewayRegisteredDomainEvent(this));
        }

        public void ChangeWebUIUri(string? uri)
        {
            if (uri != null && !Uri.TryCreate(uri, UriKind.Absolute, out _))
                throw new DomainValidationException(new ValidationResult([
                    new ValidationFailure(nameof(WebUIUri), $"'{uri}' is not a valid URL.")
                ]));

            WebUIUri = uri;
        }
    }
}
