using System.Collections.Generic;
using Octopus.Core.Model.Dashboards;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Features.Progression;

/// <summary>
/// Runs the dashboard item query for one runbook without per-user restriction filtering.
/// </summary>
static class UnrestrictedRunbooksDashboardItemHelper
{
    public static IUnrestrictedRunbooksDashboardItems GetRunbooksDashboardItems(string runbookId, IOctopusQueryExecutor queryExecutor)
    {
        // The two false flags and null are passed positionally to RunbooksDashboardItemsQuery; the
        // filter narrows the query to this runbookId.
        var filter = Filter.Apply(new RunbooksDashboardItemsQuery(runbookId, false, false, null));
        var filterString = filter.Compose();
        // Inner joins drop items whose task, environment, project or runbook row is missing; left
        // joins keep items that have no deployment, deployment environment, release or channel.
        var queryItems = new QueryItemsExpression<UnrestrictedRunbooksDashboardItemCoercer>(x => x.RunbooksDashboardItems)
            .InnerJoinTo(x => x.Tasks).On(x => x.TaskId, x => x.Id, (left, right) => new RunbooksDashboardItem(left, right))
            .InnerJoinTo(x => x.Environments).On(x => x.EnvironmentId, x => x.Id, (left, right) => new { left.item, right })
            .InnerJoinTo(x => x.Projects).On(x => x.item.ProjectId, x => x.Id, (left, right) => new { left.item, left.right, right })
            .InnerJoinTo(x => x.Runbooks).On(x => x.item.RunbookId, x => x.Id, (left, right) => new { left.item, left.right, left.right1, right })
            .LeftJoinTo(x => x.Deployments).On(x => x.item.DeploymentId, x => x.Id, (left, right) => new { left.item, left.right, left.right1, left.right2, right })
            .LeftJoinTo(x => x.DeploymentEnvironments).On(x => x.item.DeploymentEnvironmentId, x => x.Id, (left, right) => new { left.item, left.right, left.right1, left.right2, left.right3, right })
            .LeftJoinTo(x => x.Releases).On(x => x.item.ReleaseId, x => x.Id, (left, right) => new { left.item, left.right, left.right1, left.right2, left.right3, left.right4, right })
            .LeftJoinTo(x => x.Channels).On(x => x.item.ChannelId, x => x.Id, (left, right) => new { left.item, left.right, left.right1, left.right2, left.right3, left.right4, left.right5, right })
            .Where(x => filterString, filter);
        // Executes the composed query immediately, so the results are materialised before they are
        // wrapped.
        var items = queryExecutor.ExecuteQuery(queryItems);
        return new UnrestrictedRunbooksDashboardItems(items);
    }
}

/// <summary>
/// A simple wrapper class that contained the UnrestrictedRunbooksDashboardItems
/// </summary>
class UnrestrictedRunbooksDashboardItems : IUnrestrictedRunbooksDashboardItems
{
    public UnrestrictedRunbooksDashboardItems(IReadOnlyList<RunbooksDashboardItem> results)
    {
        UnrestrictedItems = results;
    }

    public IReadOnlyList<RunbooksDashboardItem> UnrestrictedItems { get; }
}
