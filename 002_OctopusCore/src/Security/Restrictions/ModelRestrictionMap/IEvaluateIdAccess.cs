using Octopus.Core.Model;
using Octopus.Core.RelationalStorage;
using Octopus.Data.Model;
using Serilog;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    /// <summary>
    /// Provides the logic surrounding whether changes to the surface area for <see cref="OctopusModelIdToItsScopeMap.DocumentScope" />
    /// Is allowed to occur based on permissions
    /// </summary>
    public interface IEvaluateIdAccess
    {
        /// <summary>
        /// Null means no error. The increase is ids in proposedSet but not previousSet: {A} to
        /// {A,B} adds B.
        /// </summary>
        string? GetErrorsForProhibitedIncreaseInSurfaceArea(IEnumerable<string> previousSet, IEnumerable<string> proposedSet);
        string? GetErrorsForProhibitedDecreaseInSurfaceArea(IEnumerable<string> previousSet, IEnumerable<string> proposedSet);
        /// <summary>
        /// Only the proposed set is checked, with nothing to compare against.
        /// </summary>
        string? GetErrorsWhenLackingAllForModification(IEnumerable<string> proposedSet);
    }
}
