/*
 * Exposes a read-only list of runbook dashboard items through a single property.
 */
using System.Collections.Generic;
using Octopus.Core.Model.Dashboards;

namespace Octopus.Core.Features.Progression;

public interface IUnrestrictedRunbooksDashboardItems
{
    IReadOnlyList<RunbooksDashboardItem> UnrestrictedItems { get; }
}
