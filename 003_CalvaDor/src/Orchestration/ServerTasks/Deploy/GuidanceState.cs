/*
 * Holds the per-task guidance settings that Guidance reads: the related document ids and whether
 * guided execution is on.
 */
using System.Collections.Generic;
using System.Linq;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts;

namespace CalvaDor.Orchestration.ServerTasks.Deploy;

class GuidanceState : IGuidanceState
{
    readonly ReferenceCollection related = new ReferenceCollection();
    bool manualGuidanceEnabled;

    public void SetRelatedTo(params string[] documentIds)
    {
        // Ids accumulate across calls; nothing here removes them.
        related.AddRange(documentIds);
    }

    public IReadOnlyCollection<string> GetRelatedTo()
    {
        // Returns a separate array, so later additions don't change what a caller already holds.
        return related.ToArray();
    }

    public void SetMaintenanceModeIsEnabled(bool isEnabled, ITaskLog taskLog)
    {
        manualGuidanceEnabled = isEnabled;
    }

    public bool IsMaintenanceModeEnabled()
    {
        return manualGuidanceEnabled;
    }
}
