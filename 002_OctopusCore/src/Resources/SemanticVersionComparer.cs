/*
 * Orders version strings by semantic version rather than by text.
 */
using System.Collections.Generic;
using Octopus.Versioning;

namespace Octopus.Core.Resources
{
    public class SemanticVersionComparer : IComparer<string>
    {
        public int Compare(string x, string y)
        {
            // Both strings are parsed on every comparison. For example, "1.10.0" sorts after
            // "1.9.0", unlike ordinal string order.
            var verx = VersionFactory.CreateSemanticVersion(x);
            var very = VersionFactory.CreateSemanticVersion(y);

            return verx.CompareTo(very);
        }
    }
}
