using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Projects;
using Octopus.Data.Model;

namespace Octopus.Core.Persistence.Slugs.Providers
{
    /// <typeparam name="TDocument">The document for which the slug is being generated.</typeparam>
    [Obsolete("This API is no longer supported. Please set slugs via constructors, and use Octopus.Core.Persistence.ISlugProvider to generate slugs if necessary.")]
    public interface IDocumentSlugProvider<TDocument>
    {
        /// <summary>
        /// Checks whether the provided document requires a new slug.
        /// </summary>
        /// <param name="document">The document to check.</param>
        /// <returns>True if the document needs a new slug, otherwise false.</returns>
        bool ShouldSetSlug(TDocument document);

        /// <summary>
        /// Sets the slug on the provided document.
        /// </summary>
        /// <param name="document">The document to update.</param>
        Task SetSlug(TDocument document, CancellationToken cancellationToken);
    }

    /// <summary>
    /// Runbook slugs depend on the owning project as well as the runbook name, so the project
    /// reference is passed in.
    /// </summary>
    public interface IRunbookSlugProvider : IDocumentSlugProvider<Runbook>
    {
        /// <summary>
        /// Produces a slug from the project and runbook name without needing a runbook document.
        /// </summary>
        Task<string> GetSlug(ProjectReference projectReference, string runbookName, CancellationToken cancellationToken);
    }
}
