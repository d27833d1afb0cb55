/*
 * Builds audit events for server tasks. Creation yields one event that references the task by its
 * description and id. Deletion passes through the base contributor's events, unless the current
 * principal is the system user, in which case it yields none.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Users;

namespace Octopus.Core.Model.Events.Contributors;

public class ServerTaskEventContributor : DefaultEventContributor<ServerTask, string>
{
    readonly IOctopusPrincipalInternal principal;

    public ServerTaskEventContributor(IOctopusPrincipalInternal principal) => this.principal = principal;

    public override async IAsyncEnumerable<EventBuilder> Created(ServerTask task, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // This await finishes at once, so the single event below is yielded synchronously.
        await Task.CompletedTask;
        yield return Event.Build(EventCategory.Created, task.SpaceId)
            .Append("Ran task ")
            .AppendReference(task.Description, task.Id);
    }

    public override async IAsyncEnumerable<EventBuilder> Deleted(ServerTask task, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Deletions done by the system user produce no events at all.
        if (principal.IsSystemUser)
        {
            yield break;
        }

        await foreach (var e in base.Deleted(task, cancellationToken))
        {
            yield return e;
        }
    }
}
