/*
 * Stores and looks up ArgoCD application records that belong to gateways. Create and update take
 * the gateway, a domain application and its manifest text, and update also takes the existing
 * record. Delete needs only the existing record. Lookups go by id, by name within a gateway, or by
 * UID within a gateway. A deployment's applications are found by project, environment and tenant.
 * Every method is asynchronous and takes a cancellation token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Kubernetes.ArgoCD;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Kubernetes.ArgoCD;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Kubernetes.ArgoCD;

public interface IArgoCDApplicationRepository
{
    Task<ArgoCDApplication> CreateApplication(ArgoCDGateway gateway, Domain.Application application, string applicationManifest, CancellationToken cancellationToken);
    Task<ArgoCDApplication> UpdateApplication(ArgoCDGateway gateway, ArgoCDApplication existingApplication, Domain.Application application, string applicationManifest, CancellationToken cancellationToken);
    Task DeleteApplication(ArgoCDApplication existingApplication, CancellationToken cancellationToken);
    Task<ArgoCDApplicationsForDeploymentResult> GetApplicationsForDeployment(ProjectId projectId, DeploymentEnvironmentId environmentId, TenantId tenantId, CancellationToken cancellationToken);
    Task<ArgoCDApplication> TryGetByUid(Guid applicationUid, ArgoCDGatewayId gatewayId, CancellationToken cancellationToken);
    Task<ArgoCDApplication> GetByUid(Guid applicationUid, ArgoCDGatewayId gatewayId, CancellationToken cancellationToken);
    Task<ArgoCDApplication> GetByNameAndGatewayId(string applicationName, ArgoCDGatewayId gatewayId, CancellationToken cancellationToken);
    Task<ArgoCDApplication> Get(ArgoCDApplicationId id, CancellationToken cancellationToken);
}
