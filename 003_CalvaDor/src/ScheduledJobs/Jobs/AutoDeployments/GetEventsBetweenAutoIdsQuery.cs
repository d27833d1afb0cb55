using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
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

        /// <summary>
        /// The two auto ids set the range of events to read, and the categories are passed as
        /// strings to the named query.
        /// </summary>
        public async Task<IReadOnlyCollection<Event>> Execute(long? fromAutoId, long? toAutoId, CancellationToken cancellationToken, params EventCategory[] eventCategories)
        {
            return (await unitOfWorkExecutor.Execute<IOctopusQueryExecutor, IEnumerable<Event>>(async (queryExecutor,ct) =>
            {
                // The inner token comes from the query executor, so the query follows the
                // cancellation of the unit of work.
                return (await queryExecutor.ToResults<Event>(
                        innerCancellationToken => queryExecutor.ExecuteQuery("GetEventsBetweenAutoIdsPreFilter",
                            cancellationToken: innerCancellationToken,
                            param: new
                            {
                                from = fromAutoId,
                                to = toAutoId,
                                eventCategories = eventCategories.Select(x => x.ToString()).ToArray()
                            })))
                    .ToList();
            }, cancellationToken, nameof(Execute))).ToList();
        }
    }
}
