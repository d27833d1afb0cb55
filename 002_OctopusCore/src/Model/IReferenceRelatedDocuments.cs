/*
 * Documents that keep a collection of related ids plus dedicated project, environment and tenant
 * references. ChangeSpecialRelatedDocumentReferences sets those three references together in one
 * call.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Tenants;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Model
{
    public interface IReferenceRelatedDocuments
    {
        ReferenceCollection RelatedDocumentIds { get; }
        ProjectId ProjectId { get; }
        DeploymentEnvironmentId EnvironmentId { get; }
        TenantId TenantId { get; }
        void ChangeSpecialRelatedDocumentReferences(ProjectId projectId, DeploymentEnvironmentId environmentId, TenantId tenantId);
    }
}
