/*
 * Immutable records carrying paging counts, id pairs and triples, and an ordered environment
 * reference.
 */
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Dashboard.Bff
{
    record PageDetail(
        int TotalResults,
        int ItemsPerPage,
        int NumberOfPages
    );

    /// <summary>
    /// Records compare by value, so keys with equal project and environment ids are equal and hash
    /// alike.
    /// </summary>
    record ProjectEnvironmentCompositeKey(
        ProjectId ProjectId,
        DeploymentEnvironmentId EnvironmentId);

    record TenantWithProjectEnvironment(ProjectId ProjectId, DeploymentEnvironmentId EnvironmentId, TenantId TenantId);

    record DeploymentEnvironmentReferenceWithOrder(int Order, DeploymentEnvironmentId DeploymentEnvironmentId, string Name);
}
