using System;
using Octopus.TinyTypes;

namespace Octopus.Core.Persistence.Database
{
    /// <summary>
    /// Service that finds referencing documents in relational database
    /// </summary>
    /// <remarks>
    /// Generally this only finds the *immediate* links - for example if a deployment references a release,
    /// the usage finder will find the deployment rather than the project.
    /// The usage list for a given document could include a tenant reference, or a single release, for example,
    /// but in general it will work the same for all documents in the model.
    /// </remarks>
    public interface IReferencingDocument : IEquatable<IReferencingDocument>
    {
        /// <summary>
        /// Typed as object here; the generic interface below narrows it to the real ID type.
        /// </summary>
        object DocumentId { get; }
        string DocumentName { get; }
        string Relationship { get; }
        object Document { get; }
    }

    /// <summary>
    /// The new DocumentId hides the base one, and callers that use the base interface still see the
    /// object value.
    /// </summary>
    public interface IReferencingDocument<out TId> : IReferencingDocument
    {
        // Specialized type of the document ID - for now is the same as DocumentId, but exists as flag for future so types
        // of the returned usage entries are more useful
        new TId DocumentId { get; }
    }

}
