/*
 * Answers a request for where a certificate is used, split into four kinds of referrer: projects,
 * library variable sets, tenants and deployment targets. Handle loads the certificate by the
 * request's id and asks the usages read model provider for the usage entries under that
 * certificate's id. Each of the four loaders filters those entries by referrer type, batch-fetches
 * the referrers from its document store and maps them to resources. The handler keeps no mutable
 * state between calls; its fields are only the injected stores and mappers.
 */
using System.Runtime.CompilerServices;
using Octopus.Core.Features.Certificates.MessageContracts;
using Octopus.Core.Features.LibraryVariableSets.Mapping;
using Octopus.Core.Features.Projects.Mapping;
using Octopus.Core.Features.Tenants.Mapping;
using Octopus.Core.Mapping.Mappings.DeploymentTargetMappings;
using Octopus.Core.Model.Certificates;
using Octopus.Core.Persistence;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.LibraryVariableSets;

namespace Octopus.Core.Features.Certificates
{
    class GetCertificateUsagesRequestHandler : IHandleRequest<GetCertificateUsagesRequest, CertificateUsageResource>
    {
        /// <summary>
        /// Every loader passes this text as the reason argument to ApplyChecksToResultsOnly on the
        /// store it queries.
        /// </summary>
        const string ApplyChecksToResultsOnlyMessage = "The original design of certificate usage intended not to throw if a user lacked permissions, only returning empty results for usage queries";
        readonly IReadOnlyDocumentStore<Model.Certificate, string> certificateDocumentStore;
        /// <summary>
        /// Supplies the read model whose Usages entries carry a ReferrerType and a ReferrerId, the
        /// only data used to decide which referrers to load.
        /// </summary>
        readonly ICertificateUsagesReadModelProvider certificateUsagesReadModelProvider;
        readonly IReadOnlyDocumentStore<Model.Projects.Project, string> projectDocumentStore;
        readonly IReadOnlyDocumentStore<Model.Variables.LibraryVariableSet, string> libraryVariableSetDocumentStore;
        readonly IReadOnlyDocumentStore<Model.Tenants.Tenant, string> tenantDocumentStore;
        readonly IReadOnlyDocumentStore<Model.Machines.DeploymentTargets.DeploymentTarget, string> deploymentTargetDocumentStore;
        readonly ICreateMachineResourceFromDeploymentTarget machineResourceCreator;
        readonly ICreateProjectResourceFromProject projectResourceCreator;
        readonly ICreateTenantResourceFromTenant tenantResourceCreator;

        public GetCertificateUsagesRequestHandler(
            IReadOnlyDocumentStore<Model.Certificate, string> certificateDocumentStore,
            ICertificateUsagesReadModelProvider certificateUsagesReadModelProvider,
            IReadOnlyDocumentStore<Model.Projects.Project, string> projectDocumentStore,
            IReadOnlyDocumentStore<Model.Variables.LibraryVariableSet, string> libraryVariableSetDocumentStore,
            IReadOnlyDocumentStore<Model.Tenants.Tenant, string> tenantDocumentStore,
            IReadOnlyDocumentStore<Model.Machines.DeploymentTargets.DeploymentTarget, string> deploymentTargetDocumentStore,
            ICreateMachineResourceFromDeploymentTarget machineResourceCreator,
            ICreateProjectResourceFromProject projectResourceCreator,
            ICreateTenantResourceFromTenant tenantResourceCreator)
        {
            this.certificateUsagesReadModelProvider = certificateUsagesReadModelProvider;
            this.certificateDocumentStore = certificateDocumentStore;
            this.projectDocumentStore = projectDocumentStore;
            this.libraryVariableSetDocumentStore = libraryVariableSetDocumentStore;
            this.tenantDocumentStore = tenantDocumentStore;
            this.deploymentTargetDocumentStore = deploymentTargetDocumentStore;
            this.machineResourceCreator = machineResourceCreator;
            this.projectResourceCreator = projectResourceCreator;
            this.tenantResourceCreator = tenantResourceCreator;
        }

        /// <summary>
        /// The read model is keyed by the loaded certificate's own Id, converted with
        /// ToCertificateId, rather than by the raw request id. The four initializers each await
        /// before the next begins, so the store queries run one after another in the order written.
        /// </summary>
        public async Task<CertificateUsageResource> Handle(GetCertificateUsagesRequest request, CancellationToken cancellationToken)
        {
            var certificate = await certificateDocumentStore.GetAsync(request.Id.Value, cancellationToken);

            var usagesReadModel = await certificateUsagesReadModelProvider.Get(certificate.Id.ToCertificateId(), cancellationToken);

            var certificateUsages = new CertificateUsageResource
            {
                ProjectUsages = await LoadReadModelVariableSetUsages(usagesReadModel, cancellationToken).ToArrayAsync(cancellationToken),
                LibraryVariableSetUsages = await LoadReadModelLibraryVariableSetUsage(usagesReadModel, cancellationToken).ToArrayAsync(cancellationToken),
                TenantUsages = await LoadReadModelTenantUsage(usagesReadModel, cancellationToken).ToArrayAsync(cancellationToken),
                DeploymentTargetUsages = (await LoadReadModelDeploymentTargets(usagesReadModel, cancellationToken)).ToArray(),
            };

            return certificateUsages;
        }

        async Task<IReadOnlyCollection<CalvaDor.MessageContracts.Features.Machines.MachineResource>> LoadReadModelDeploymentTargets(CertificateUsagesReadModel usagesReadModel, CancellationToken cancellationToken)
        {
            // Only entries whose referrer type is Machine are kept here, and their ids are passed
            // on unchanged, duplicates included.
            var deploymentTargetIds = usagesReadModel.Usages.Where(u => u.ReferrerType == CertificateUsageReferrerType.Machine)
                .Select(u => u.ReferrerId).ToList();

            var deploymentTargets = await deploymentTargetDocumentStore
                .ApplyChecksToResultsOnly(ApplyChecksToResultsOnlyMessage)
                .TryGetManyAsync(deploymentTargetIds, cancellationToken);

            // Both the order and the content of the returned machine resources come from
            // CreateMany on whatever targets the store returned.
            return await machineResourceCreator.CreateMany(deploymentTargets, cancellationToken);
        }

        async IAsyncEnumerable<CalvaDor.MessageContracts.Features.Projects.ProjectResource> LoadReadModelVariableSetUsages(CertificateUsagesReadModel usagesReadModel, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            var projectIds = usagesReadModel.Usages
                .Where(u => u.ReferrerType == CertificateUsageReferrerType.Project).Select(u => u.ReferrerId)
                .ToArray();

            // Indexing the fetched projects by Id lets the loop below follow the read model's id
            // order and drop ids the store did not return. For ids [A, B, A] where the store
            // returns only A, the stream yields A's resource twice and nothing for B.
            var projects = (await projectDocumentStore.ApplyChecksToResultsOnly(ApplyChecksToResultsOnlyMessage).TryGetManyAsync(projectIds, cancellationToken)).ToDictionary(x => x.Id);

            // Walking projectIds instead of the fetched projects keeps the output order tied to
            // the usage entries.
            foreach (var projectId in projectIds)
            {
                if (projects.TryGetValue(projectId, out var project))
                    yield return await projectResourceCreator.Create(project, cancellationToken);
            }
        }

        async IAsyncEnumerable<CalvaDor.MessageContracts.Features.LibraryVariableSets.LibraryVariableSetResource> LoadReadModelLibraryVariableSetUsage(CertificateUsagesReadModel usagesReadModel, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            var libraryVariableSetIds = usagesReadModel.Usages
                .Where(u => u.ReferrerType == CertificateUsageReferrerType.LibraryVariableSet).Select(u => u.ReferrerId)
                .ToArray();

            // Uses the same lookup pattern as the project loader, keyed by Id so that read model
            // order is kept and missing sets are skipped.
            var libraryVariableSets = (await libraryVariableSetDocumentStore.ApplyChecksToResultsOnly(ApplyChecksToResultsOnlyMessage).TryGetManyAsync(libraryVariableSetIds, cancellationToken)).ToDictionary(x => x.Id);

            foreach (var libraryVariableSetId in libraryVariableSetIds)
            {
                if (libraryVariableSets.TryGetValue(libraryVariableSetId, out var libraryVariableSet))
                    yield return libraryVariableSet.ToLibraryVariableSetResource();
            }
        }

        async IAsyncEnumerable<CalvaDor.MessageContracts.Features.Tenants.TenantResource> LoadReadModelTenantUsage(CertificateUsagesReadModel usagesReadModel, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            var tenantIds = usagesReadModel.Usages
                .Where(u => u.ReferrerType == CertificateUsageReferrerType.Tenant).Select(u => u.ReferrerId)
                .ToList();

            // this is not ideal and performs full table get of tenants. We would want to load tenants in memory if this is done multiple times
            var tenants = await tenantDocumentStore
                .ApplyChecksToResultsOnly(ApplyChecksToResultsOnlyMessage)
                .WithFullTableCache("Performance issues can occur when loading >100 Tenants")
                .TryGetManyAsync(tenantIds, cancellationToken);

            // Unlike the project and library variable set loaders, this loop walks the store's
            // results directly. The order therefore follows TryGetManyAsync rather than the read
            // model, and a tenant id that appears twice in the usage entries is not guaranteed to
            // produce two entries.
            foreach (var tenant in tenants)
            {
                yield return tenantResourceCreator.Create(tenant);
            }
        }
    }
}
