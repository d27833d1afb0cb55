/*
 * Orders version strings by semantic version rather than as text, so "1.10.0" sorts after "1.9.0".
 */
using System.Collections.Generic;
using NuGet;

namespace Octopus.Portal.Models
{
    public class SemanticVersionComparer : IComparer<string>
    {
        public int Compare(string x, string y)
        {
            var first = SemanticVersion.Parse(x);
            var second = SemanticVersion.Parse(y);
            return first.CompareTo(second);
        }
    }
}
