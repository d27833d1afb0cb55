/*
 * Checks that SpaceDashboardFactory reads one dashboard row by column name from a data reader. The
 * string state maps to its enum, and a database null error message maps to null. The DataTable
 * mimics a query result with string, bool and DateTimeOffset columns, and missing values go in as
 * DBNull.Value.
 */
using System.Data;
using Octopus.Core.Features.Dashboard.InternalDashboard;
using Octopus.Core.Model.ServerTasks;

namespace Octopus.Tests.Core.Dashboard;

public class SpaceDashboardFactoryTests
{
    [Fact]
    public void A_deployment_row_without_an_error_message_reads_as_a_null_error_message()
    {
        var queued = new DateTimeOffset(2026, 1, 1, 10, 0, 0, TimeSpan.Zero);
        var table = new DataTable();
        foreach (var name in new[] { "CurrentOrPrevious", "DeploymentId", "ProjectId", "EnvironmentId", "ReleaseId", "TenantId", "TaskId", "ChannelId", "State", "ErrorMessage", "Version", "SpaceId", "PendingInterruptionTypesCsv" })
            table.Columns.Add(name, typeof(string));
        table.Columns.Add("HasWarningsOrErrors", typeof(bool));
        foreach (var name in new[] { "Created", "QueueTime", "StartTime", "CompletedTime" })
            table.Columns.Add(name, typeof(DateTimeOffset));

        var row = table.NewRow();
        row["CurrentOrPrevious"] = "C";
        row["DeploymentId"] = "Deployments-1";
        row["ProjectId"] = "Projects-1";
        row["EnvironmentId"] = "Environments-1";
        row["ReleaseId"] = "Releases-1";
        row["TenantId"] = DBNull.Value;
        row["TaskId"] = "ServerTasks-1";
        row["ChannelId"] = "Channels-1";
        row["State"] = "Success";
        // DBNull here must come out as a null string, not as an empty string or a cast failure.
        row["ErrorMessage"] = DBNull.Value;
        row["Version"] = "1.0.0";
        row["SpaceId"] = "Spaces-1";
        row["PendingInterruptionTypesCsv"] = DBNull.Value;
        row["HasWarningsOrErrors"] = false;
        row["Created"] = queued;
        row["QueueTime"] = queued;
        row["StartTime"] = queued.AddMinutes(1);
        row["CompletedTime"] = queued.AddMinutes(2);
        table.Rows.Add(row);

        using var reader = table.CreateDataReader();
        // A data reader starts before its first row, so Read must run before ReadDashboardItem.
        reader.Read();
        var item = SpaceDashboardFactory.ReadDashboardItem(reader);

        Assert.Null(item.ErrorMessage);
        Assert.Equal(ServerTaskState.Success, item.State);
        Assert.Equal("Deployments-1", item.Id.Value);
    }
}
