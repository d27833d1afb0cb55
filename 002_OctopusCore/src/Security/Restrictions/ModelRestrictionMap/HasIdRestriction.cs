/*
 * Marks HasId as a model type that takes no restriction, by deriving from IsNotARestrictableModel
 * with an empty body.
 */
using Octopus.Core.Model;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security.Permissions;
using Octopus.Core.Security.Restrictions;
using Octopus.Core.Security.Restrictions.ModelRestrictionMap;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap;

public class HasIdRestriction : IsNotARestrictableModel<HasId>
{

}
