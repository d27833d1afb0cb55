/*
 * Declares an obsolete contract that sets the slug on a document of type TDocument keyed by TKey,
 * asynchronously and with cancellation.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Data.Model;

namespace Octopus.Core.Persistence.Slugs.Providers
{
    [Obsolete(
        "This API is no longer supported. Please set slugs via constructors, and use Octopus.Core.Persistence.ISlugProvider to generate slugs if necessary.")]
    public interface IDocumentSlugSetter<TDocument, TKey>
    {
        Task SetSlug(TDocument document, CancellationToken cancellationToken);
    }
}
