/*
 * Lets a model type adjust the space permission conventions, given the scopes configured for that
 * type.
 */
using Octopus.Core.Security.Permissions;
using Octopus.Core.Resources;

namespace Octopus.Core.Security.Restrictions;

public interface IConventionalSpaceCustomRestriction<TModel> where TModel : class
{
    void ConfigurePermissions(Conventions conventions, IDocumentScopes<TModel> scopes);
}
