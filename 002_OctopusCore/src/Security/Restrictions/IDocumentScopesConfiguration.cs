/*
 * Adds a flag saying whether the document gains access to projects through tenants.
 */
using Octopus.Core.Security.Permissions;

namespace Octopus.Core.Security.Restrictions;

public interface IDocumentScopesConfiguration<TDocument> : IDocumentScopes<TDocument> where TDocument : class
{
    bool GainsAccessToProjectsViaTenantsProperty { get; }
}
