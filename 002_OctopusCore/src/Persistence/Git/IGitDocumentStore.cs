using Octopus.Data.Model;

namespace Octopus.Core.Persistence.Git;

/// <summary>
/// A Git store that can run without scoping for the rare cases described below.
/// </summary>
public interface IGitDocumentStore<TDocument, TKey> where TDocument : class, IId<TKey>
{
    // Create a query being ran by the system and intended to be used when the security scope has been explicitly updated
    // to be a user with all permissions (e.g. when `ScopeUserToPermissions` has been used). This should be rare and only used in situations where you need
    // to run the query disabling any scoping, as opposed to applying an additional where clause to the query.
    IDocumentStore<TDocument, TKey> AsUserWithAllPermissions(string? explanation = null);
}
