/*
 * Builds the list of places that refer to one certificate: deployment targets, projects and
 * library variable sets through their non-frozen variable sets, and tenants through
 * certificate-typed variable templates whose value is the certificate id. Build loads the
 * certificate, runs the four lookups one after another, and joins their records into a single read
 * model. The query executor and both stores are wrapped at construction to act with all
 * permissions across all space partitions. The tenant lookup runs inside a system-scoped unit of
 * work, which supplies a TenantVariableProvider.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Features.Tenants;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Database;
using Octopus.Core.Persistence.Database.Deletion;
using Octopus.Core.Persistence.Database.Indexes;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.Diagnostics.OpenTelemetry;

namespace Octopus.Core.Model.Certificates;

public class CertificateUsagesReadModelBuilder:ICertificateUsagesReadModelBuilder
{
    
    
    readonly IOctopusQueryExecutor queryExecutor;
    readonly IDocumentUsageFinder documentUsageFinder;
    readonly IReadOnlyDocumentStore<Certificate, string> certificateStore;
    readonly IReadOnlyDocumentStore<Tenant, string> tenantStore;
    readonly ISystemScopedUnitOfWorkExecutor unitOfWorkExecutor;

    public CertificateUsagesReadModelBuilder(IOctopusQueryExecutor queryExecutor,
        IDocumentUsageFinder documentUsageFinder,
        IReadOnlyDocumentStore<Certificate, string> certificateStore,
        IReadOnlyDocumentStore<Tenant, string> tenantStore,
        ISystemScopedUnitOfWorkExecutorProvider unitOfWorkExecutor)
    {
        
        // The wrapping is done once here, so every query this class runs sees documents in every
        // space and regardless of the caller's rights, and references the caller cannot see are
        // still counted.
        this.queryExecutor = queryExecutor.AsUserWithAllPermissions("The read model should always be built without regard for the current user's permissions")
                                          .ForAllSpacePartitions("Don't worry about space boundaries");
        
        this.documentUsageFinder = documentUsageFinder;
        // The executor is taken from the provider once and reused by every tenant lookup this
        // instance performs.
        this.unitOfWorkExecutor = unitOfWorkExecutor.GetExecutor();
        this.certificateStore = certificateStore.AsUserWithAllPermissions("The read model should always be built without regard for the current user's permissions")
                                                .ForAllSpacePartitions("Don't worry about space boundaries");
        this.tenantStore = tenantStore.AsUserWithAllPermissions("The read model should always be built without regard for the current user's permissions")
                                      .ForAllSpacePartitions("Don't worry about space boundaries");
    }

    public async Task<CertificateUsagesReadModel> Build(CertificateId id, CancellationToken cancellationToken)
    {
        // StartActivity can return null when nothing is listening, which is why the tag call below
        // uses the null-conditional operator.
        using var activity = ActivitySources.Default.StartActivity(nameof(CertificateUsagesReadModelBuilder) + "." + nameof(Build));
        activity?.SetTag("octopus.parameter.certificate_id", id.Value);
        
        var certificate = await certificateStore.GetAsync(id.Value, cancellationToken);
        
        // Records are appended in a fixed order: targets, projects, library variable sets, then
        // tenants. Nothing removes duplicates across or within these groups.
        var variableUsage = new List<CertificateUsageRecord>();
        variableUsage.AddRange(FindDeploymentTargetReferences(certificate));
        variableUsage.AddRange(await FindProjectReferences(certificate, cancellationToken));
        variableUsage.AddRange(await FindLibraryVariableSetReferences(certificate, cancellationToken));
        variableUsage.AddRange(await FindTenantReferences(certificate, cancellationToken));
        return new CertificateUsagesReadModel(certificate, variableUsage);
    }

    /// <summary>
    /// FindReferences returns every document related to the certificate. Only those with the
    /// deployment-target relationship are kept. The Cast assumes each of them is a
    /// DeploymentTarget; any other type would throw InvalidCastException.
    /// </summary>
    CertificateUsageRecord[] FindDeploymentTargetReferences(Certificate certificate)
    {
        return documentUsageFinder.FindReferences<Certificate, string>(queryExecutor, certificate)
                                  .Where(reference => reference.Relationship == RelationshipIdentifier.DeploymentTargetToCertificate.ToString())
                                  .Select(reference => reference.Document)
                                  .Cast<DeploymentTarget>()
                                  .Select(d => new CertificateUsageRecord(certificate.Id, CertificateUsageReferrerType.Machine, d.Id))
                                  .ToArray();
    }

    /// <summary>
    /// Joins variable sets to projects on OwnerId equal to project Id, then keeps non-frozen sets
    /// whose RelatedDocumentIds include the certificate. It emits one record per matching set. For
    /// example, a project owning two such sets yields two records with the same project id.
    /// </summary>
    async Task<CertificateUsageRecord[]> FindProjectReferences(Certificate certificate, CancellationToken cancellationToken)
    {
        var variableSetResults = await queryExecutor.Query<VariableSet>()
                                              .Join(queryExecutor.Query<Project>(),
                                                   vs => vs.OwnerId,
                                                   p => p.Id, (vs, p) => new { vs = vs, p = p })
                                              .Where(jr => !jr.vs.IsFrozen && 
                                                           jr.vs.RelatedDocumentIds.Contains(certificate.Id))
                                              .Select(jr => new CertificateUsageRecord(certificate.Id, CertificateUsageReferrerType.Project, jr.p.Id))
                                              .ToArrayAsync(cancellationToken);

        return variableSetResults;
    }
    
    /// <summary>
    /// Uses the same join and filter as the project lookup, but matches OwnerId against library
    /// variable set ids. Variable sets owned by projects therefore drop out of this query.
    /// </summary>
    async Task<CertificateUsageRecord[]> FindLibraryVariableSetReferences(Certificate certificate, CancellationToken cancellationToken)
    {
        var libraryVariableSetResults = await queryExecutor.Query<VariableSet>()
                                              .Join(queryExecutor.Query<LibraryVariableSet>(),
                                                   vs => vs.OwnerId,
                                                   lvs => lvs.Id, (vs, lvs) => new { vs = vs, lvs = lvs })
                                              .Where(jr => !jr.vs.IsFrozen && 
                                                           jr.vs.RelatedDocumentIds.Contains(certificate.Id))
                                              .Select(jr => new CertificateUsageRecord(certificate.Id, CertificateUsageReferrerType.LibraryVariableSet, jr.lvs.Id))
                                              .ToArrayAsync(cancellationToken);

        return libraryVariableSetResults;
        
    }

    async Task<CertificateUsageRecord[]> FindTenantReferences(Certificate certificate, CancellationToken cancellationToken)
    {
        // Every tenant is read through the full table cache without scoping. The same list is
        // handed to the variable provider and then used to shape the result.
        var allTenants = tenantStore.WithoutScoping("Read model should contain everything regardless of permissions").WithFullTableCache().Query().ToList();
        var tenantVariableUsage = await GetTenantsVariablesUsages(allTenants, certificate, cancellationToken);
        
        // ContainsKey guards the indexer, so tenants the provider returned no entry for are
        // skipped instead of throwing. Any() drops tenants whose entry is an empty list, which
        // happens whenever no template matched.
        return allTenants.Where(t => tenantVariableUsage.ContainsKey(t.Id.ToTenantId()) && tenantVariableUsage[t.Id.ToTenantId()].Any())
                         .Select(t => new CertificateUsageRecord(certificate.Id, CertificateUsageReferrerType.Tenant, t.Id))
                         .ToArray();
    }

    /// <summary>
    /// Maps each tenant id to the distinct names of certificate templates whose stored value equals
    /// the certificate id.
    /// </summary>
    async Task<Dictionary<TenantId, ICollection<string>>> GetTenantsVariablesUsages(IReadOnlyList<Tenant> tenants,
        Certificate certificate,
        CancellationToken cancellationToken)
    {
        // The work, the token and an operation name are passed to Execute, which supplies the
        // TenantVariableProvider argument to the lambda.
        return await unitOfWorkExecutor.Execute(
            async (TenantVariableProvider tenantVariableProvider, CancellationToken ct) =>
            {
                var allTenantResources = await tenantVariableProvider.GetResources(tenants, ct);
                var result = new Dictionary<TenantId, ICollection<string>>();

                foreach (var tenantId in allTenantResources.Keys)
                {
                    var tenantResources = allTenantResources[tenantId];

                    // Pairs every library template with its owning entry and keeps certificate
                    // templates only. A template survives when the entry's Variables has a key
                    // equal to the template id with a non-null value equal to the certificate id.
                    // For example, template T1 with Variables {T1: "Certificates-1"} matches
                    // certificate "Certificates-1".
                    var libraryVariables = tenantResources.LibraryVariables
                                                                    .SelectMany(lv => lv.Value.Templates.Select(t => new { lv, template = t }))
                                                                    .Where(a => a.template.IsCertificate())
                                                                    .Select(a => new { a.lv.Value.Variables, a.template })
                                                                    .Where(a => a.Variables.Any(v => v.Key == a.template.Id && v.Value.Value != null && v.Value.Value == certificate.Id))
                                                                    .Select(a => a.template);
                    

                    // Unlike library variables, each Variables value here is itself a keyed
                    // collection. These collections are flattened with SelectMany, so a match in
                    // any one of them keeps the template.
                    var projectVariables = tenantResources.ProjectVariables
                                                                  .SelectMany(lv => lv.Value.Templates.Select(t => new {lv, template = t}))
                                                                  .Where(a => a.template.IsCertificate())
                                                                  .Where(a => a.lv.Value.Variables.SelectMany(v => v.Value)
                                                                                  .Any(av => av.Key == a.template.Id && av.Value.Value != null && av.Value.Value == certificate.Id))
                                                                  .Select(a => a.template); 

                    // Union merges templates from both sources, and Distinct on Name collapses
                    // equal names. A template referenced by both a library and a project therefore
                    // appears once. Each tenant gets an entry even when the list is empty.
                    result[tenantId] = libraryVariables.Union(projectVariables).Select(t => t.Name).Distinct().ToList();
                    
                }

                return result;
            },
            cancellationToken,
            nameof(GetTenantsVariablesUsages));
    }
}
