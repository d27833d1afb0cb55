/*
 * Rewrites Feed rows that name their built-in or project feed class in a "$type" value. That value
 * is replaced with a "FeedType" of "BuiltIn" or "OctopusProject". Each row's JSON is parsed with
 * JObject and written back through UpdateJson inside the read loop.
 */
using System;
using System.Data;
using DbUp.Engine.Output;
using Newtonsoft.Json.Linq;
using Octopus.Core.Initialization;
using Octopus.Core.UpgradeScripts.Helpers;

namespace Octopus.Core.UpgradeScripts
{
    public class Script0176MigrationBuiltInFeedType : DbCommandUpgradeScript
    {
        private const string SelectFeaturesSql = "SELECT [Id], [JSON] FROM [dbo].[Feed]";

        public override void Execute(Func<IDbCommand> commandFactory, IUpgradeLog log)
        {
            using (var selectCommand = commandFactory())
            {
                selectCommand.CommandText = SelectFeaturesSql;
                using (var reader = selectCommand.ExecuteReader())
                {
                    // converts BuiltInFeeds and OctopusProjectFeed to BuiltIn and OctopusProject
                    while (reader.Read())
                    {
                        var id = reader.GetString(0);
                        var json = JObject.Parse(reader.GetString(1));

                        var typeToken = json["$type"];
                        // Rows without a "$type" value, or with a null one, are skipped and never
                        // written back.
                        if (typeToken?.Value<string>() == null)
                            continue;

                        // Both the bare class name and the assembly-qualified form are matched.
                        switch (typeToken?.Value<string>())
                        {
                            case "Octopus.Core.Model.Feed.BuiltInFeed":
                            case "Octopus.Core.Model.Feed.BuiltInFeed, Octopus.Core":
                                json.Remove("$type");
                                json["FeedType"] = "BuiltIn";
                                break;
                        }

                        // typeToken was captured before any removal, so this switch still sees the
                        // original value; the two case sets do not overlap, so at most one rewrite
                        // applies.
                        switch (typeToken?.Value<string>())
                        {
                            case "Octopus.Core.Model.Feed.OctopusProjectFeed":
                            case "Octopus.Core.Model.Feed.OctopusProjectFeed, Octopus.Core":
                                json.Remove("$type");
                                json["FeedType"] = "OctopusProject";
                                break;
                        }

                        // Every row reaching this point is written back, including rows whose
                        // "$type" matched neither switch and so are unchanged.
                        commandFactory.UpdateJson("Feed", id, json.ToString());
                    }
                }
            }
        }
    }
}
