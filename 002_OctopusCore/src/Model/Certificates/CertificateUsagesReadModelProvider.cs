/*
 * Serves certificate usage read models and builds and saves them the first time each certificate
 * is requested. A lookup goes to the certificate store first, then to the usages store, and only
 * on a miss to the read model builder. The built model is added to the usages store so later calls
 * read it directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Persistence;

namespace Octopus.Core.Model.Certificates;

public class CertificateUsagesReadModelProvider : ICertificateUsagesReadModelProvider
{
    readonly IDocumentStore<CertificateUsagesReadModel, string> usagesDocumentStore;
    readonly IReadOnlyDocumentStore<Certificate, string> certificateStore;
    readonly ICertificateUsagesReadModelBuilder readModelBuilder;

    public CertificateUsagesReadModelProvider(IDocumentStore<CertificateUsagesReadModel, string> usagesDocumentStore,
        IReadOnlyDocumentStore<Certificate, string> certificateStore, ICertificateUsagesReadModelBuilder readModelBuilder)
    {
        this.usagesDocumentStore = usagesDocumentStore;
        this.certificateStore = certificateStore;
        this.readModelBuilder = readModelBuilder;
    }

    public async Task<CertificateUsagesReadModel> Get(CertificateId id, CancellationToken cancellationToken)
    {
        // This will confirm the certificate actually exists.
        var certificate = await certificateStore.GetAsync(id.Value, cancellationToken);

        var usages = await usagesDocumentStore.GetOrNullAsync(certificate.Id, cancellationToken);
        // A stored model is returned as it is; this method never rebuilds a model that already
        // exists.
        if (usages != null) return usages;

        var newUsages = await readModelBuilder.Build(id, cancellationToken);
        await usagesDocumentStore.Add(newUsages, cancellationToken);
        return newUsages;
    }

    /// <summary>
    /// Unlike Get, ids that match no certificate are dropped silently instead of causing a failure.
    /// The result holds the stored models first, followed by any newly built ones.
    /// </summary>
    public async Task<IReadOnlyCollection<CertificateUsagesReadModel>> TryGetMany(IReadOnlyCollection<CertificateId> ids, CancellationToken cancellationToken)
    {
        // This will check which certificates actually exist.
        var existingCertificateIds = await certificateStore.Query()
            .Where(c => ids.Contains(c.Id.ToCertificateId()))
            .Select(c => c.Id)
            .ToListAsync(cancellationToken);

        var usages = await usagesDocumentStore.TryGetManyAsync(existingCertificateIds, cancellationToken);

        // Finds existing certificates that have no stored model by comparing each id with the
        // fetched models. For example, with ids A, B and C where only A is stored, B and C are
        // built and added one at a time, then appended after A.
        var newUsageIds = existingCertificateIds.Where(x => usages.All(u => u.Id != x)).ToArray();
        // When every existing certificate already has a model, the store's result is returned
        // directly.
        if (newUsageIds.Length == 0) return usages;

        var newUsages = new List<CertificateUsagesReadModel>(newUsageIds.Length);
        foreach (var newUsageId in newUsageIds)
        {
            var newUsage = await readModelBuilder.Build(newUsageId.ToCertificateId(), cancellationToken);
            await usagesDocumentStore.Add(newUsage, cancellationToken);
            newUsages.Add(newUsage);
        }

        return usages.Concat(newUsages).ToArray();
    }
}
