/*
 * Registers five certificate followers. Environments and tenants are the deleted types found in
 * Certificate's EnvironmentIds and TenantIds columns. Certificates are the deleted type found in
 * variable sets, tenant variables and deployment targets.
 */
using Octopus.Core.Model;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence.Deletion;

namespace Octopus.Core.Persistence.Indexes.Relationships
{
    public class CertificateRelationships : IContributeRelationships
    {
        public void ContributeRelationships(IHaveRelationships relationships)
        {
            relationships.AddRelationship<DeploymentEnvironment, Certificate>(RelationshipIdentifier.CertificateToEnvironment, (environment, query) => query.Where("[EnvironmentIds] LIKE @environmentId").LikePipedParameter("environmentId", environment.Id));
            relationships.AddRelationship<Tenant, Certificate>(RelationshipIdentifier.CertificateToTenant, (tenant, query) => query.Where("[TenantIds] LIKE @tenantId").LikePipedParameter("tenantId", tenant.Id));
            // The IsFrozen = 0 condition leaves frozen variable sets out, so they are never
            // reported even when they mention the certificate.
            relationships.AddRelationship<Certificate, VariableSet>(RelationshipIdentifier.VariableSetToCertificate, (certificate, query) => query.Where("IsFrozen = 0 AND [RelatedDocumentIds] LIKE @certificateId").LikePipedParameter("certificateId", certificate.Id));
            // Tenant variables hold a single RelatedDocumentId, so an equality test with a plain
            // parameter replaces the LIKE helper.
            relationships.AddRelationship<Certificate, TenantVariable>(RelationshipIdentifier.TenantVariableToCertificate, (certificate, query) => query.Where("RelatedDocumentId = @certificateId").Parameter("certificateId", certificate.Id));
            // These calls are not chained, but each one still adds to the same registry.
            relationships.AddRelationshipsUsingRelatedDocumentTable<Certificate, DeploymentTarget>(RelationshipIdentifier.DeploymentTargetToCertificate);
        }
    }
}
