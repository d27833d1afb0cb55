/*
 * Declares certificate-usage read models. The referrer kinds are project, machine, library
 * variable set and tenant. A provider fetches the read model for one certificate id or for many
 * ids, and a builder constructs it for one id. Every call is asynchronous and cancellable.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Model.Certificates;

public enum CertificateUsageReferrerType
{
    Project,
    Machine,
    LibraryVariableSet,
    Tenant
}

public interface ICertificateUsagesReadModelProvider
{
    Task<CertificateUsagesReadModel> Get(CertificateId id, CancellationToken cancellationToken);
    Task<IReadOnlyCollection<CertificateUsagesReadModel>> TryGetMany(IReadOnlyCollection<CertificateId> ids, CancellationToken cancellationToken);
}

public interface ICertificateUsagesReadModelBuilder
{
    Task<CertificateUsagesReadModel> Build(CertificateId id, CancellationToken cancellationToken);
}
