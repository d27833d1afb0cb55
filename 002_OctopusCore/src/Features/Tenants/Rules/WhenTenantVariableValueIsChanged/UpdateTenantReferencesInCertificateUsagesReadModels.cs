/*
 * Keeps certificate usage read models in step with the certificates a tenant's variables point at,
 * whenever one of that tenant's variable values changes or is deleted. Both handlers load the
 * tenant and pass it to one sync routine. That routine gathers the read models that currently list
 * the tenant as a referrer, and the read models for the certificates the tenant's library and
 * project variables now name. It then adds the tenant usage where it is missing and removes it
 * where it no longer applies, saving each changed read model.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Annotations;
using NServiceBus;
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure.OpenTelemetry;
using Octopus.Core.Infrastructure.ServiceBus;
using Octopus.Core.Model.Certificates;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Persistence;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts.Features.VariableSets.Events;

namespace Octopus.Core.Features.Tenants.Rules.WhenTenantVariableValueIsChanged
{
    [UsedImplicitly]
    [Endpoint("CoreEndpoint")]
    class UpdateTenantReferencesInCertificateUsagesReadModels : IHandleMessages<TenantVariableValueChangedEvent>, IHandleMessages<TenantVariableDeletedEvent>
    {
        /// <summary>
        /// Queried for the read models that currently record this tenant, then written back with
        /// the tenant usage added or removed.
        /// </summary>
        readonly IDocumentStore<CertificateUsagesReadModel, string> readModelStore;
        readonly IReadOnlyDocumentStore<Tenant, string> tenantStore;
        readonly TenantVariableProvider tenantVariableProvider;
        readonly ICertificateUsagesReadModelProvider readModelProvider;

        public UpdateTenantReferencesInCertificateUsagesReadModels(
            IDocumentStore<CertificateUsagesReadModel, string> readModelStore,
            IReadOnlyDocumentStore<Tenant, string> tenantStore,
            TenantVariableProvider tenantVariableProvider,
            ICertificateUsagesReadModelProvider readModelProvider)
        {
            this.readModelStore = readModelStore;
            this.tenantStore = tenantStore;
            this.tenantVariableProvider = tenantVariableProvider;
            this.readModelProvider = readModelProvider;
        }

        public async Task Handle(TenantVariableDeletedEvent e, IMessageHandlerContext context)
        {
            // Labels the current tracing activity with the read model being maintained; the
            // null-conditional call does nothing when no activity is running.
            Activity.Current?.AddTag(ActivityTags.ReadModelName, "certificate_usages");
            var tenant = await tenantStore.GetOrNullAsync(e.TenantId.Value, context.CancellationToken);
            // If the tenant no longer exists there is nothing to recompute, so read models that
            // still reference it are left as they are.
            if (tenant == null)
            {
                return;
            }

            await UpdateReadModelsForTenant(tenant, context.CancellationToken);
        }

        public async Task Handle(TenantVariableValueChangedEvent e, IMessageHandlerContext context)
        {
            Activity.Current?.AddTag(ActivityTags.ReadModelName, "certificate_usages");
            // Same flow as the deletion handler; both events end in a full resync for the tenant
            // rather than a change for the single variable.
            var tenant = await tenantStore.GetOrNullAsync(e.TenantId.Value, context.CancellationToken);
            if (tenant == null)
            {
                return;
            }

            await UpdateReadModelsForTenant(tenant, context.CancellationToken);
        }

        async Task UpdateReadModelsForTenant(Tenant tenant, CancellationToken cancellationToken)
        {
            var currentReadModels = await readModelStore.Query()
                //Pull everything related to this same referrer, into memory. We will sync the actual certificate ids below.
                .Where(rm => rm.Usages
                    .Any(u => u.ReferrerType == CertificateUsageReferrerType.Tenant && u.ReferrerId == tenant.Id))
                .ToListAsync(cancellationToken);

            // Holds the tenant's current variable values, which decide the wanted set of
            // certificates.
            var tenantVariableResource = await tenantVariableProvider.GetResource(tenant, cancellationToken);

            var sourceReadModels = await GetReferencedCertificateReadModels(tenantVariableResource, cancellationToken);

            //To add
            var toAdd = sourceReadModels.Except(currentReadModels);
            //To remove
            var toRemove = currentReadModels.Except(sourceReadModels);

            // The set differences compare with the read model type's own equality. For example, if
            // current is {A, B} and the source is {B, C}, then C gains the usage, A loses it and B
            // is not written.
            foreach (var toAddRm in toAdd)
            {
                toAddRm.AddUsage(CertificateUsageReferrerType.Tenant, tenant.Id);
                await readModelStore.Update(toAddRm, cancellationToken);
            }

            foreach (var toRemoveRm in toRemove)
            {
                // Each read model is saved on its own as it is changed, so a failure partway
                // through leaves the earlier updates in place.
                toRemoveRm.RemoveUsage(CertificateUsageReferrerType.Tenant, tenant.Id);
                await readModelStore.Update(toRemoveRm, cancellationToken);
            }
        }

        async Task<IReadOnlyCollection<CertificateUsagesReadModel>> GetReferencedCertificateReadModels(
            TenantVariableResource tenantVariableResource,
            CancellationToken cancellationToken)
        {
            // Pairs every certificate template in a library set with every variable in that same
            // set, and keeps the variables whose key is the template id and whose value is
            // non-empty; that value is the certificate id string.
            var libraryCertificateVariableIds = tenantVariableResource.LibraryVariables
                    .SelectMany(lv => lv.Value.Templates, (lv, template) => (lv, template))
                    .Where(a => a.template.IsCertificate())
                    .SelectMany(a => a.lv.Value.Variables, (pf, variable) => (pf, variable))
                    .Where(a => a.variable.Key == a.pf.template.Id && !string.IsNullOrEmpty(a.variable.Value.Value))
                    .Select(a => a.variable.Value.Value);

            // Project variables are one level deeper: each entry's value is itself a collection of
            // key/value pairs, which is flattened before the same template-id match is applied.
            var projectCertificateVariableIds = tenantVariableResource.ProjectVariables
                .SelectMany(pv => pv.Value.Templates, (pv, template) => (pv, template))
                .Where(a => a.template.IsCertificate())
                .SelectMany(a => a.pv.Value.Variables.SelectMany(v => v.Value), (pf, variable) => (pf, variable))
                .Where(a => a.variable.Key == a.pf.template.Id && !string.IsNullOrEmpty(a.variable.Value.Value))
                .Select(a => a.variable.Value.Value);

            // Union removes duplicate id strings, so a certificate named by both library and
            // project variables is looked up once.
            var allCertificateVariableIds = libraryCertificateVariableIds.Union(projectCertificateVariableIds);

            // The hash set gives one entry for each converted certificate id before the lookup.
            var wantedCertificates = allCertificateVariableIds.Select(x => x.ToCertificateId()).ToHashSet();

            return await readModelProvider.TryGetMany(wantedCertificates, cancellationToken);
        }
    }
}
