/*
 * Overrides nothing, leaving every check to the SpaceDocumentRestriction defaults, and declares no
 * applicable space permissions.
 */
using Octopus.Core.Security.Permissions;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    [NoApplicableSpacePermissions]
    public class NoSpaceRestrictions<TModel> : SpaceDocumentRestriction<TModel> where TModel: class
    {
    }
}
