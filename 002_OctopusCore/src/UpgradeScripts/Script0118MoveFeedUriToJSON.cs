/*
 * Copies each Feed row's FeedUri column into a FeedUri property of that row's JSON document and
 * writes the document back through UpdateJson. This happens one row at a time while the reader is
 * still open.
 */
using System;
using System.Data;
using DbUp.Engine.Output;
using Newtonsoft.Json.Linq;
using Octopus.Core.Initialization;
using Octopus.Core.UpgradeScripts.Helpers;

namespace Octopus.Core.UpgradeScripts
{
    public class Script0118MoveFeedUriToJSON : DbCommandUpgradeScript
    {
        /// <summary>
        /// Reads every feed. The column order Id, FeedUri, JSON matches the ordinals 0, 1 and 2
        /// used below.
        /// </summary>
        private const string SelectFeaturesSql = @"SELECT [Id], [FeedUri], [JSON] FROM [dbo].[Feed]";

        public override void Execute(Func<IDbCommand> commandFactory, IUpgradeLog log)
        {
            using (var command = commandFactory())
            {
                command.CommandText = SelectFeaturesSql;
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var id = reader.GetString(0);
                        log.LogInformation("Processing " + id);
                        
                        var feedUri = reader.GetString(1);
                        // The stored JSON must be an object; JObject.Parse throws otherwise, which
                        // stops the migration.
                        var json = JObject.Parse(reader.GetString(2));
                        // Adds the property, or overwrites any FeedUri value already in the
                        // document.
                        json["FeedUri"] = feedUri;
                        commandFactory.UpdateJson("Feed", id, json.ToString());
                    }
                }
            }
        }
    }
}
