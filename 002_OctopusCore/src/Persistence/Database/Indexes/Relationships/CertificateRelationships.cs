/*
 * Registers five relationships for certificates: environments and tenants each reach the
 * certificates that list them, and a certificate reaches the variable sets, tenant variables and
 * deployment targets that refer to it. Each relationship gets its own identifier, and the first
 * four supply a filter over the related records, while the last relies on the related-document
 * table instead.
 */
using System;
using System.Linq;
using Octopus.Core.Model;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence.Database.Deletion;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Persistence.Database.Indexes.Relationships
{
    public class CertificateRelationships : IContributeRelationships
    {
        public void ContributeRelationships(IHaveRelationships relationships)
        {
            // The environment's Id is converted to a DeploymentEnvironmentId so it can be compared
            // with the ids stored on the certificate.
            relationships.AddRelationship<StaticDeploymentEnvironment, Certificate>(
                RelationshipIdentifier.CertificateToStaticEnvironment,
                (environment, query) => query.Where(x => x.EnvironmentIds.Contains(environment.Id.ToDeploymentEnvironmentId())));

            relationships.AddRelationship<Tenant, Certificate>(
                RelationshipIdentifier.CertificateToTenant,
                (tenant, query) => query.Where(x => x.TenantIds.Contains(tenant.Id.ToTenantId())));

            // Frozen variable sets are left out, even when they refer to the certificate.
            relationships.AddRelationship<Certificate, VariableSet, VariableSetIdentifier>(
                RelationshipIdentifier.VariableSetToCertificate,
                (certificate, query) => query.Where(v => v.RelatedDocumentIds.Contains(certificate.Id) && !v.IsFrozen));
            
            relationships.AddRelationship<Certificate, TenantVariable>(
                RelationshipIdentifier.TenantVariableToCertificate,
                (certificate, query) => query.Where(t => t.RelatedDocumentId == certificate.Id));

            relationships.AddRelationshipsUsingRelatedDocumentTable<Certificate, DeploymentTarget, string>(RelationshipIdentifier.DeploymentTargetToCertificate);
        }
    }
}
