/*
 * Marks variable declarations as having no restriction checks by inheriting
 * IsNotARestrictableModel.
 */
using Octopus.Core.Security.Restrictions;
using Octopus.Core.Security.Restrictions.ModelRestrictionMap;
using Octopus.Variables;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class VariableDeclarationRestriction : IsNotARestrictableModel<VariableDeclaration>
    {
    }
}
