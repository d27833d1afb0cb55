/*
 * Maps string keys to ordered sequences of runbook dashboard items for runbook runs.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Features.Runbooks.MessageContracts;

namespace Octopus.Core.Resources
{
    public class RunbookSnapshotProgressionResource
    {
        public Dictionary<string, IOrderedEnumerable<RunbooksDashboardItemResource>> RunbookRuns { get; set; }
    }
}
