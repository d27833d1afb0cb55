/*
 * Runs the feed migration upgrade script against substitute database commands whose reads come
 * from an in-memory map of keys to JSON, and it captures the JSON written to the Feed table. It
 * checks that settings from the features document and from the built-in repository document both
 * end up in that feed JSON.
 */
using System.Data;
using DbUp.Engine.Output;
using Octopus.Core.UpgradeScripts;

namespace Octopus.Tests.Core.UpgradeScripts;

public class Script0168MigrateConfigurationToFeedTests
{
    [Fact]
    public void Missing_built_in_feed_is_inserted_and_then_given_the_sync_and_retention_settings()
    {
        var stored = new Dictionary<string, string?>
        {
            ["features"] = "{\"IsBuiltInRepoSyncEnabled\":true}",
            ["builtinrepositoryconfigurations-single"] = "{\"DeleteUnreleasedPackagesAfter\":\"2.00:00:00\"}"
        };
        string? feedJson = null;
        IDbCommand NewCommand()
        {
            var command = Substitute.For<IDbCommand>();
            // ExecuteScalar looks for the first stored key that appears in quotes in the command
            // text. A query naming that key gets its JSON; any other query gets null, the Value of
            // FirstOrDefault's default pair.
            command.ExecuteScalar().Returns(_ => stored.FirstOrDefault(s => command.CommandText.Contains($"'{s.Key}'")).Value);
            command.CreateParameter().Returns(_ => Substitute.For<IDbDataParameter>());
            // Arg.Do records every parameter that is added. Only the JSON parameter of an UPDATE
            // on the Feed table is kept, so feedJson ends up holding the last feed JSON written.
            command.Parameters.Add(Arg.Do<object>(p =>
            {
                if (command.CommandText.StartsWith("UPDATE [dbo].[Feed]") && ((IDbDataParameter)p).ParameterName == "JSON")
                    feedJson = (string?)((IDbDataParameter)p).Value;
            }));
            return command;
        }

        new Script0168MigrateConfigurationToFeed().Execute(NewCommand, Substitute.For<IUpgradeLog>());

        Assert.Contains("\"IsBuiltInRepoSyncEnabled\":true", feedJson);
        // The stored TimeSpan 2.00:00:00 is expected as a whole count of days, 2, under a property
        // name ending in Days.
        Assert.Contains("\"DeleteUnreleasedPackagesAfterDays\":2", feedJson);
    }
}
