/*
 * Loads events whose AutoId falls in a range and whose category is one of those given. The raw SQL
 * handles the AutoId bounds, and a LINQ category filter follows it. The query runs inside a unit
 * of work that supplies the query executor. The result is then copied into a list for the caller.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Events;
using Octopus.Core.RelationalStorage;
using CalvaDor.MessageContracts.Diagnostics;

namespace CalvaDor.ScheduledJobs.Jobs.AutoDeployments
{
    public class GetEventsBetweenAutoIdsQuery : IGetEventsBetweenAutoIdsQuery
    {
        private readonly IUnitOfWorkExecutor unitOfWorkExecutor;

        public GetEventsBetweenAutoIdsQuery(IUnitOfWorkExecutor unitOfWorkExecutor)
        {
            this.unitOfWorkExecutor = unitOfWorkExecutor;
        }

        public async Task<IReadOnlyCollection<Event>> Execute(long? fromAutoId, long? toAutoId, CancellationToken cancellationToken, params EventCategory[] eventCategories)
        {
            return (await unitOfWorkExecutor.Execute<IOctopusQueryExecutor, IEnumerable<Event>>(async (queryExecutor,ct) =>
            {
                // Events after the from id, up to and including the to id; a missing bound leaves
                // that side open.
                var categories = eventCategories.ToArray();
                // Example: from 10 and to 20 gives AutoIds 11 through 20. From null and to 20
                // gives every AutoId up to 20. Both null gives the whole table, before the
                // category filter.
                return await queryExecutor.QueryFromSql<Event>(
                        $"SELECT * FROM [dbo].[Event] WHERE ({fromAutoId} IS NULL OR [AutoId] > {fromAutoId}) AND ({toAutoId} IS NULL OR [AutoId] <= {toAutoId})")
                    .Where(e => categories.Contains(e.Category))
                    .ToListAsync(ct);
            }, cancellationToken, nameof(Execute))).ToList();
        }
    }
}
