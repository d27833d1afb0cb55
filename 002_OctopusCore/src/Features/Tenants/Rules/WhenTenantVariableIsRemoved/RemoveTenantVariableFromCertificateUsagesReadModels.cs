/*
 * Handles a tenant variable deletion by removing that tenant from a certificate's usages read
 * model, but only when the tenant no longer refers to the certificate. It first checks a feature
 * toggle. It then decides from the variable's template whether the value could be a certificate,
 * skips "#{...}" references, and confirms the certificate exists. It then scans the tenant's other
 * variables before it changes the read model. GetOwner is shared by the template checks and loads
 * a project or a library variable set for each variable.
 */
using System.Linq;
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Model.Certificates;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Actions.Templates;
using Octopus.Variables;

namespace Octopus.Core.Features.Tenants.Rules.WhenTenantVariableIsRemoved
{
    public class RemoveTenantVariableFromCertificateUsagesReadModels : IHandleDomainEvent<TenantVariableDeletedDomainEvent>
    {
        readonly IReadOnlyDocumentStore<Model.Projects.Project, string> projectDocumentStore;
        readonly IReadOnlyDocumentStore<LibraryVariableSet, string> lvsDocumentStore;
        readonly IReadOnlyDocumentStore<TenantVariable, string> tenantVariableStore;
        readonly IDocumentStore<CertificateUsagesReadModel, string> readModelStore;
        readonly CertificateUsagesReadModelFeatureToggle featureToggle;
        readonly ICertificateUsagesReadModelProvider readModelProvider;
        readonly IReadOnlyDocumentStore<Model.Certificate, string> certificateStore;

        public RemoveTenantVariableFromCertificateUsagesReadModels(
            IReadOnlyDocumentStore<Model.Projects.Project, string> projectDocumentStore,
            IReadOnlyDocumentStore<LibraryVariableSet, string> lvsDocumentStore,
            IReadOnlyDocumentStore<TenantVariable, string> tenantVariableStore,
            IDocumentStore<CertificateUsagesReadModel, string> readModelStore,
            CertificateUsagesReadModelFeatureToggle featureToggle,
            ICertificateUsagesReadModelProvider readModelProvider,
            IReadOnlyDocumentStore<Model.Certificate, string> certificateStore)
        {
            // Each lookup store is wrapped with AsUserWithAllPermissions for the stated read-model
            // purpose, while the read model store is used as injected.
            this.projectDocumentStore = projectDocumentStore.AsUserWithAllPermissions("Only used to update the read model");
            this.lvsDocumentStore = lvsDocumentStore.AsUserWithAllPermissions("Only used to update the read model");
            this.tenantVariableStore = tenantVariableStore.AsUserWithAllPermissions("Only used to update the read model");
            this.readModelStore = readModelStore;
            this.featureToggle = featureToggle;
            this.readModelProvider = readModelProvider;
            this.certificateStore = certificateStore.AsUserWithAllPermissions("Only used to update the read model");
        }

        public async Task Handle(TenantVariableDeletedDomainEvent domainEvent, CancellationToken cancellationToken)
        {
            if (!featureToggle.IsEnabled)
                return;

            // Because of the short-circuit order, the owner and template are loaded before the
            // reference check runs. A variable whose value is a reference leaves the read model
            // unchanged.
            if (!await MayBeCertificateVariable(domainEvent.TenantVariable, cancellationToken) || IsVariableReference(domainEvent.TenantVariable.Value))
                return;

            var tenantId = domainEvent.TenantVariable.TenantId;
            // The plain value is taken to be a certificate ID, for example "Certificates-1".
            var certificateId = domainEvent.TenantVariable.Value.Value.ToCertificateId();

            var certificate = await certificateStore.GetOrNullAsync(certificateId.Value, cancellationToken);
            if (certificate == null)
                return; // Shouldn't happen but just in-case

            // The tenant's usage is removed only when no other variable of the same tenant still
            // points at this certificate.
            if (await IsStillReferenced(tenantId, certificateId, domainEvent.TenantVariable.Id, cancellationToken))
                return;

            var readModel = await readModelProvider.Get(certificateId, cancellationToken);
            // The usage is keyed only by tenant ID, so one tenant counts as one usage however many
            // variables it has.
            readModel.RemoveUsage(CertificateUsageReferrerType.Tenant, domainEvent.TenantVariable.TenantId.Value);
            await this.readModelStore.Update(readModel, cancellationToken);
        }

        static bool IsVariableReference(PropertyValue propertyValue)
        {
            // The tenant variable might be a variable reference, in which case it doesn't have a certificate # ID.
            // That means we'll need to do more work to figure out whether it might be certificate reference
            var value = propertyValue.Value;
            // For example, "#{MyCert}" returns true and "Certificates-1" returns false. A value
            // such as "#{a} and b}" also returns true, because only the two ends are checked.
            return value.StartsWith("#{") && value.EndsWith("}");
        }

        async Task<bool> MayBeCertificateVariable(TenantVariable tenantVariable, CancellationToken cancellationToken)
        {
            // To save effort figuring out whether the value identified by this tenant variable is a certificate,
            // use the template as a base, on the assumption that anything that isn't a certificate can't be a certificate reference
            var owner = await GetOwner(tenantVariable, cancellationToken);
            var template = owner.Templates.FirstOrDefault(t => t.Id == tenantVariable.VariableTemplateId);
            // A template missing from the owner is treated as a possible certificate, so the
            // handler continues instead of skipping.
            if (template == null)
                return true; // Play it safe, in case we the certificate isn't in the owners templates any more

            return template.IsCertificate();
        }

        /// <summary>
        /// The query loads every variable of the tenant except the deleted one, and then filters in
        /// memory for values equal to the certificate ID. Each match costs one owner load. The
        /// method returns true at the first match whose template has the certificate control type.
        /// For example, if a second variable holds "Certificates-1" under a certificate template,
        /// the result is true and the read model is left alone.
        /// </summary>
        async Task<bool> IsStillReferenced(CalvaDor.MessageContracts.Features.Tenants.TenantId tenantId, CertificateId certificateId, string removedTenantVariableId, CancellationToken cancellationToken)
        {
            // Find all the TenantVariables in the Tenant for this cert
            var existingTenantVariablesForCertificate = await tenantVariableStore.Query()
                .Where(tv => tv.TenantId == tenantId && tv.Id != removedTenantVariableId)
                .ToListAsync(cancellationToken);

            foreach (var tv in existingTenantVariablesForCertificate.Where(tv => tv.Value.HasValue && tv.Value.Value == certificateId.Value))
            {
                var owner = await GetOwner(tv, cancellationToken);
                var controlTypeTemplates = owner.Templates
                    .Where(t => t.GetControlType() == ControlType.Certificate.Value)
                    .Select(t => t.Id);

                if (controlTypeTemplates.Contains(tv.VariableTemplateId))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Only project and library variable set owners are handled, and any other owner type
        /// throws.
        /// </summary>
        async Task<IHaveTemplates> GetOwner(TenantVariable tenantVariable, CancellationToken cancellationToken) =>
            tenantVariable.OwnerType switch
            {
                TenantVariableSetOwnerType.Project => await projectDocumentStore.GetAsync(tenantVariable.OwnerId, cancellationToken),
                TenantVariableSetOwnerType.LibraryVariableSet => await lvsDocumentStore.GetAsync(tenantVariable.OwnerId, cancellationToken),
                _ => throw new ArgumentOutOfRangeException($"Unknown owner type: {tenantVariable.OwnerType}")
            };
    }
}
