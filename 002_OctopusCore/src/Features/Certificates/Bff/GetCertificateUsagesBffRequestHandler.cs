/*
 * Builds the usage view of one certificate: it loads the certificate, reads its usage read model,
 * and then splits that model's entries by referrer type into projects, library variable sets,
 * tenants and deployment targets. Each list of ids drives a query against the matching document
 * store, and the documents found are shaped into UsageRecord values. The four loads run one after
 * another and share only the read model. Each load returns an empty collection when the model has
 * no entry of its type.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Features.Certificates.Bff.MessageContracts;
using Octopus.Core.Model;
using Octopus.Core.Model.Certificates;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Certificates.Bff;

public class GetCertificateUsagesBffRequestHandler : IHandleRequest<GetCertificateUsagesBffRequest, GetCertificateUsagesBffResponse>
{
    readonly IReadOnlyDocumentStore<Model.Certificate, string> certificateStore;
    readonly IReadOnlyDocumentStore<Project, string> projectDocumentStore;
    readonly IReadOnlyDocumentStore<LibraryVariableSet, string> libraryVariableSetStore;
    readonly IReadOnlyDocumentStore<Tenant, string> tenantStore;
    readonly IReadOnlyDocumentStore<DeploymentTarget, string> deploymentTargetStore;
    /// <summary>
    /// Supplies the read model whose Usages list, with a referrer type and an id per entry, is the
    /// only source of ids for all four queries.
    /// </summary>
    readonly ICertificateUsagesReadModelProvider certificateUsagesReadModelProvider;

    public GetCertificateUsagesBffRequestHandler(IReadOnlyDocumentStore<Model.Certificate, string> certificateStore,
        IReadOnlyDocumentStore<Project, string> projectStore,
        IReadOnlyDocumentStore<LibraryVariableSet, string> libraryVariableSetStore,
        IReadOnlyDocumentStore<Tenant, string> tenantStore,
        IReadOnlyDocumentStore<DeploymentTarget, string> deploymentTargetStore,
        ICertificateUsagesReadModelProvider certificateUsagesReadModelProvider)
    {
        this.certificateStore = certificateStore;
        projectDocumentStore = projectStore;
        this.libraryVariableSetStore = libraryVariableSetStore;
        this.tenantStore = tenantStore;
        this.deploymentTargetStore = deploymentTargetStore;
        this.certificateUsagesReadModelProvider = certificateUsagesReadModelProvider;
    }

    public async Task<GetCertificateUsagesBffResponse> Handle(GetCertificateUsagesBffRequest request, CancellationToken cancellationToken)
    {
        // this returns a document the calling user has the needed permissions to view, otherwise it sends a not found response
        var certificate = await certificateStore.GetAsync(request.Id.Value, cancellationToken);

        // The read model is keyed by the id of the loaded document rather than the request id, so
        // it is only read after the certificate fetch returns.
        var readModel = await certificateUsagesReadModelProvider.Get(certificate.Id.ToCertificateId(), cancellationToken);

        // For example, usages of Project P1, Tenant T1 and Project P2 give projects [P1, P2],
        // tenants [T1], and empty library variable set and deployment target lists.
        IReadOnlyCollection<UsageRecord> projectUsages = await LoadVariableSetUsages(readModel, cancellationToken);

        IReadOnlyCollection<UsageRecord> lvsUsages = await LoadLibraryVariableSetUsages(readModel, cancellationToken);

        IReadOnlyCollection<UsageRecord> tenantUsages = await LoadTenantUsages(readModel, cancellationToken);

        IReadOnlyCollection<UsageRecord> deploymentTargetUsages = await LoadDeploymentTargetUsages(readModel, cancellationToken);

        return new GetCertificateUsagesBffResponse(projectUsages, lvsUsages, tenantUsages, deploymentTargetUsages);
    }

    async Task<IReadOnlyCollection<UsageRecord>> LoadVariableSetUsages(CertificateUsagesReadModel readModel, CancellationToken cancellationToken)
    {
        // Ids are gathered into a list before the query so that the Where clause can test
        // membership. A duplicate id still yields at most one record per stored project, because
        // each document is matched once.
        List<string> relatedProjectIds =
            readModel.Usages.Where(u => u.ReferrerType == CertificateUsageReferrerType.Project).Select(u => u.ReferrerId).ToList();

        return await projectDocumentStore
            // this returns only documents the calling user has the needed permissions to view
            .ApplyChecksToResultsOnly("Return empty set if user lacks the needed permission")
            .Query()
            .Where(p => relatedProjectIds.Contains(p.Id))
            .Select(p => new UsageRecord(p.Id, p.SpaceId.Value, p.Name))
            .ToListAsync(cancellationToken);
    }

    async Task<IReadOnlyCollection<UsageRecord>> LoadLibraryVariableSetUsages(CertificateUsagesReadModel readModel, CancellationToken cancellationToken)
    {
        // Library variable set entries are matched by referrer id against the set's document id,
        // the same pattern used for projects.
        List<string> relatedVariableSetIds =
            readModel.Usages
                .Where(u => u.ReferrerType == CertificateUsageReferrerType.LibraryVariableSet)
                .Select(u => u.ReferrerId).ToList();

        return await libraryVariableSetStore
            // this returns only documents the calling user has the needed permissions to view
            .ApplyChecksToResultsOnly("Return empty set if user lacks the needed permission")
            .Query()
            .Where(p => relatedVariableSetIds.Contains(p.Id))
            .Select(p => new UsageRecord(p.Id, p.SpaceId.Value, p.Name))
            .ToListAsync(cancellationToken);
    }

    async Task<IReadOnlyCollection<UsageRecord>> LoadTenantUsages(CertificateUsagesReadModel readModel, CancellationToken cancellationToken)
    {
        List<string> relatedTenantIds =
            readModel.Usages.Where(u => u.ReferrerType == CertificateUsageReferrerType.Tenant)
                .Select(u => u.ReferrerId).ToList();

        // With an empty id list the Contains filter matches nothing, and the method returns an
        // empty list instead of failing.
        return await tenantStore
            // this returns only documents the calling user has the needed permissions to view
            .ApplyChecksToResultsOnly("Return empty set if user lacks the needed permission")
            .Query()
            .Where(p => relatedTenantIds.Contains(p.Id))
            .Select(p => new UsageRecord(p.Id, p.SpaceId.Value, p.Name))
            .ToListAsync(cancellationToken);
    }

    async Task<IReadOnlyCollection<UsageRecord>> LoadDeploymentTargetUsages(CertificateUsagesReadModel readModel, CancellationToken cancellationToken)
    {
        // Entries with the Machine referrer type are the ones looked up in the deployment target
        // store.
        List<string> relatedMachineIds =
            readModel.Usages.Where(u => u.ReferrerType == CertificateUsageReferrerType.Machine)
                .Select(u => u.ReferrerId).ToList();

        return await deploymentTargetStore
            // this returns only documents the calling user has the needed permissions to view
            .ApplyChecksToResultsOnly("Return empty set if user lacks the needed permission")
            .Query()
            .Where(p => relatedMachineIds.Contains(p.Id))
            .Select(p => new UsageRecord(p.Id, p.SpaceId.Value, p.Name))
            .ToListAsync(cancellationToken);
    }
}
