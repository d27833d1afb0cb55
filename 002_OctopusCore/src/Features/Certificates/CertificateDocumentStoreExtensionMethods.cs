/*
 * Extension queries over the certificate store. One finds the newest archived revision of a
 * certificate, and the other narrows a certificate query with a free-text filter.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model;
using Octopus.Core.Persistence;

namespace Octopus.Core.Features.Certificates
{
    public static class CertificateDocumentStoreExtensionMethods
    {
        /// <summary>
        /// Revisions are stored under ids of the form "{id}-r-…". Sorting by Archived descending
        /// picks the latest one, and null comes back when there is none.
        /// </summary>
        public static async Task<Certificate> FindMostRecentReplacedCertificate(this IDocumentStore<Certificate, string> documentStore, string id, CancellationToken cancellationToken)
        {
            return await documentStore.Query()
                .Where(c => c.Id.StartsWith($"{id}-r-"))
                .OrderByDescending(c => c.Archived)
                .FirstOrDefaultAsync(cancellationToken);
        }

        public static IQueryable<Certificate> FilterByPartialMatch(this IQueryable<Certificate> query, string partialFilter)
        {
            if (string.IsNullOrEmpty(partialFilter)) return query;

            return query.Where(c => c.Name.Contains(partialFilter) || c.Subject.Contains(partialFilter) || (c.Thumbprint.StartsWith(partialFilter) || c.Thumbprint.EndsWith(partialFilter)));
        }
    }
}
