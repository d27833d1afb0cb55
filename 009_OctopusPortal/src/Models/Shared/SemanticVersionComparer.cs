/*
 * Sorts version strings by their parsed semantic version rather than as text.
 */
using System;
using System.Collections.Generic;
using NuGet;

namespace Octopus.Portal.Models.Shared
{
    public class SemanticVersionComparer : IComparer<string>
    {
        public int Compare(string x, string y)
        {
            var left = SemanticVersion.Parse(x);
            var right = SemanticVersion.Parse(y);
            // Numeric parts compare as numbers, so 1.10.0 sorts after 1.9.0.
            return left.CompareTo(right);
        }
    }
}
