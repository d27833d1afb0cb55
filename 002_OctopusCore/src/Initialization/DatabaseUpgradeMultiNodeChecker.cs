using System;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;

namespace Octopus.Core.Initialization
{
    /// <summary>
    /// Works on a caller-supplied open connection; it neither opens nor closes it.
    /// </summary>
    public static class DatabaseUpgradeMultiNodeChecker
    {
        /// <summary>
        /// The schema required for this check to work. It's a superset of the data we need even for the
        /// initial installation check.
        /// </summary>
        /// <returns>Whether the schema is present and compatible</returns>
        public static bool SchemaIsCompatible(SqlConnection connection)
        {
            // Counts the five columns the node query needs: three on the status table and two on
            // the node table. A missing table gives object_id null, so it adds nothing to the
            // count.
            using var cmd = new SqlCommand(@"
select count(*)
from sys.columns
where (object_id = object_id('CalvaDorNodeStatus') and name in ('CalvaDorNodeId', 'IsOnline', 'LastSeen'))
or (object_id = object_id('CalvaDorNode') and name in ('Id', 'Name'))", connection);
            var count = cmd.ExecuteScalar();
            // Compares with exactly 5, so any other count, or a result that is not an int, means
            // incompatible.
            return count is int i && i == 5;
        }

        public static string[] GetOnlineNodeNames(SqlConnection connection)
        {
            var nodes = new List<string>();

            using (var cmd = new SqlCommand(@"
select CalvaDorNode.Name
from CalvaDorNodeStatus
inner join CalvaDorNode on CalvaDorNodeId = CalvaDorNode.Id
where IsOnline = 1 and LastSeen > DATEADD(MINUTE, -3, @utcNow)", connection))
            {
                // The time is sent from this process rather than taken from the server clock, so
                // the window follows this machine's UTC time.
                cmd.Parameters.Add(new SqlParameter("utcNow", DateTimeOffset.UtcNow));
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        nodes.Add(reader.GetString(0));
                    }

                    return nodes.ToArray();
                }
            }
        }
    }
}
