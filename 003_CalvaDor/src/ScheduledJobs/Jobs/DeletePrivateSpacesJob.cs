/*
 * Deletes at most one private space per run as a once-per-cluster job. In one unit of work,
 * Trigger finds a private space, stops its task queue, saves it and force-deletes it. When none is
 * found, the shared interval field is widened, so GetNextRunTime places the next run far out.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.ScheduledJobs.Scheduling;
using Octopus.Core.Features.Spaces;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Time;

namespace CalvaDor.ScheduledJobs.Jobs;

public class DeletePrivateSpacesJob : IOnePerClusterJob
{
    readonly IUnitOfWorkExecutor unitOfWorkExecutor;
    readonly IClock clock;
    /// <summary>
    /// Starts at one minute, so private spaces are removed about one per minute while any remain.
    /// </summary>
    TimeSpan interval = TimeSpan.FromMinutes(1);

    public DeletePrivateSpacesJob(IUnitOfWorkExecutor unitOfWorkExecutor, IClock clock)
    {
        this.unitOfWorkExecutor = unitOfWorkExecutor;
        this.clock = clock;
    }

    public async Task Trigger(CancellationToken cancellationToken)
    {
        await unitOfWorkExecutor.Execute<ISpaceDeleter, IDocumentStore<Space, string>>(async (deleter, documentStore, ct) =>
        {
            var privateSpace = await documentStore.Query().Where(s => s.IsPrivate).FirstOrDefaultAsync(cancellationToken);

            if (privateSpace is not null)
            {
                privateSpace.StopTaskQueue();
                await documentStore.Update(privateSpace, ct);
                await deleter.ForceDelete(privateSpace.Id.ToSpaceId(), ct);
            }
            else
            {
                // uint.MaxValue - 1 milliseconds is about 49.7 days. Nothing in this class sets
                // the interval back to one minute.
                interval = TimeSpan.FromMilliseconds(uint.MaxValue - 1);
            }
        }, cancellationToken);
    }

    public DateTimeOffset GetNextRunTime()
    {
        return clock.GetUtcTime().Add(interval);
    }
}
