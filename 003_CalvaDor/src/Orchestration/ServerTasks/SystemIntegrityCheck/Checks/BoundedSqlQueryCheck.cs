/*
 * Reports integrity errors from a SQL query in bounded form. Execute first counts every row that
 * the inherited Query returns. It then reads only the first Top rows and turns each one into a
 * message with Map. No rows gives success; otherwise the result is a failure that lists the
 * messages.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Persistence.Database;
using Octopus.Data;
using Octopus.Core.Extensions;

namespace CalvaDor.Orchestration.ServerTasks.SystemIntegrityCheck.Checks
{
    public abstract class BoundedSqlQueryCheck : SqlQueryCheckBase
    {
        protected virtual int Top => 20;

        public override IResult Execute(OctopusDbContext dbContext)
        {
            var totalErrors = dbContext.Database.ExecuteScalar<int>($"SELECT COUNT (*) FROM ({Query}) AS q");

            var query = $"SELECT TOP {Top} * FROM ({Query}) AS q";
            List<string> errors = new List<string>();
            dbContext.Database.ExecuteReader(query, dr =>
            {
                while (dr.Read())
                {
                    errors.Add(Map(dr));
                }
            });

            if (!errors.Any()) return Result.Success();
            // With 35 matching rows and Top of 20, the failure holds the header "Showing top 20 of
            // 35 errors:" followed by 20 messages; with exactly 20 rows no header is added.
            if (totalErrors > Top) errors.Insert(0, $"Showing top {Top} of {totalErrors} errors:");
            return Result.Failed(errors);
        }
    }
}
