/*
 * Carries a list of runbook dashboard items behind the IUnrestrictedRunbooksDashboardItems
 * interface.
 */
using System.Collections.Generic;
using Octopus.Core.Model.Dashboards;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Features.Progression;

/// <summary>
/// A simple wrapper class that contained the UnrestrictedRunbooksDashboardItems
/// </summary>
class UnrestrictedRunbooksDashboardItems : IUnrestrictedRunbooksDashboardItems
{
    public UnrestrictedRunbooksDashboardItems(IReadOnlyList<RunbooksDashboardItem> results)
    {
        // Keeps the caller's list itself rather than a copy, so later changes the caller makes to
        // it show through UnrestrictedItems.
        UnrestrictedItems = results;
    }

    public IReadOnlyList<RunbooksDashboardItem> UnrestrictedItems { get; }
}
