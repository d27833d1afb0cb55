/*
 * Runs the subclass's Query through the shared transaction twice, once wrapped in COUNT for the
 * total and once in TOP to read at most Top rows, each turned into an error string by Map. No rows
 * read gives success.
 */
using System.Collections.Generic;
using System.Linq;
using Nevermore;
using Octopus.Core.Util;

namespace CalvaDor.Orchestration.SystemIntegrityCheck.Checks
{
    // ReSharper disable once InconsistentNaming
    public abstract class BoundedSqlQueryCheck : SqlQueryCheckBase
    {
        protected BoundedSqlQueryCheck(IRelationalTransaction relationalTransaction) : base(relationalTransaction)
        {
        }

        protected virtual int Top => 20;

        public override IResult Execute()
        {
            var count = relationalTransaction.ExecuteScalar<int>($"SELECT COUNT (*) FROM ({Query}) AS q", null);

            var topErrorsQuery = $"SELECT TOP {Top} * FROM ({Query}) AS q";

            var errors = new List<string>();

            relationalTransaction.ExecuteReader(topErrorsQuery, dr =>
            {
                while (dr.Read())
                {
                    errors.Add(Map(dr));
                }
            });

            if (!errors.Any())
            {
                return Result.Success();
            }

            // With Top 20 and 35 matching rows, 20 messages are read and "Showing top 20 of 35
            // errors:" goes first. At exactly 20 rows no header is added.
            if (count > Top)
            {
                errors.Insert(0, $"Showing top {Top} of {count} errors:");
            }

            return Result.Failed(errors);
        }
    }
}
