/*
 * Input handed to license evaluators: the current time and the active project count.
 */
using System;

namespace Octopus.Core.Licensing
{
    public class LicenseEvaluationContext
    {
        public DateTimeOffset Now { get; set; }

        public int NumberOfProjets { get; set; }
    }
}
