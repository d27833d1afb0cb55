/*
 * Collects the result of each master key action so that subclasses can total them. Each total is
 * recomputed from the list on every access by summing each result's Total, rotation count or error
 * count. An empty list gives zero for all three.
 */
using System.Collections.Generic;
using System.Linq;
using CalvaDor.Extensibility.MasterKey;

namespace Octopus.Core.Features.MasterKey.Reports
{
    public abstract class AbstractMasterKeyReport
    {
        protected AbstractMasterKeyReport()
        {
        }

        protected int TotalProcessed => Results.Sum(r => r.Total);

        protected int TotalRotations => Results.Sum(r => r.Rotations.Count);

        protected int TotalErrors => Results.Sum(r => r.Errors.Count);

        protected readonly List<MasterKeyActionResult> Results = new List<MasterKeyActionResult>();

        public void RecordResult(MasterKeyActionResult result)
        {
            Results.Add(result);
        }
    }
}
