/*
 * Runs the subscription timespan upgrade script over one in-memory row under a German culture and
 * checks the JSON it writes. The first command the factory hands out serves the select and the
 * second serves the update. Every parameter added to the update is captured for inspection.
 */
using System.Data;
using System.Globalization;
using DbUp.Engine.Output;
using Octopus.Core.UpgradeScripts;

namespace Octopus.Tests.Core.UpgradeScripts;

public class Script0074FixSubscriptionTimespansTests
{
    [Fact]
    public void A_period_with_a_day_part_keeps_its_days_and_hours_on_a_comma_decimal_culture()
    {
        var rows = new DataTable();
        rows.Columns.Add("Id");
        rows.Columns.Add("JSON");
        rows.Rows.Add("Subscriptions-1", "{\"EventNotificationSubscription\":{\"EmailFrequencyPeriod\":\"1.5:03:00\"}}");
        var select = Substitute.For<IDbCommand>();
        select.ExecuteReader().Returns(rows.CreateDataReader());
        var update = Substitute.For<IDbCommand>();
        update.CreateParameter().Returns(_ => Substitute.For<IDbDataParameter>());
        var written = new List<IDbDataParameter>();
        update.Parameters.Add(Arg.Do<object>(p => written.Add((IDbDataParameter)p)));
        // Commands are dequeued in order, so the script must ask for the select command before the
        // update command.
        var commands = new Queue<IDbCommand>(new[] { select, update });

        var culture = CultureInfo.CurrentCulture;
        try
        {
            // de-DE uses a comma as its decimal separator. The expected output is still
            // 1.03:00:00, which is one day and three hours.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            new Script0074FixSubscriptionTimespans().Execute(() => commands.Dequeue(), Substitute.For<IUpgradeLog>());
        }
        finally
        {
            // Restored in finally, so a failing run cannot leave the changed culture in place for
            // other tests.
            CultureInfo.CurrentCulture = culture;
        }

        Assert.Contains("\"EmailFrequencyPeriod\":\"1.03:00:00\"", (string)written.Single(p => p.ParameterName == "JSON").Value!);
    }
}
