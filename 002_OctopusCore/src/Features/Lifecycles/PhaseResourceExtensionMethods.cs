/*
 * Reports a phase name as invalid when it is null or empty, equals "all" in any letter case (so
 * "All" fails), or is longer than 200 characters.
 */
using System;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.Lifecycles
{
    public static class PhaseResourceExtensionMethods
    {
        public static bool HasInvalidPhaseName(this PhaseResource p)
        {
            return string.IsNullOrEmpty(p.Name) ||
                String.Equals("all", p.Name, StringComparison.OrdinalIgnoreCase) ||
                p.Name.Length < 1 || p.Name.Length > 200;
        }
    }
}
