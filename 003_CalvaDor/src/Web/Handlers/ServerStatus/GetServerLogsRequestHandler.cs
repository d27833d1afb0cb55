/*
 * Returns a page of recent in-memory server activity logs after checking view access to the system
 * report. Entries are mapped to ActivityLogElement, sorted newest first, then paged by the
 * request's skip and take; detail text appears only when requested.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ServerStatus.MessageContracts;
using Octopus.Core.Model.Server;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Infrastructure.Logging;
using CalvaDor.MessageContracts;

namespace CalvaDor.Web.Handlers.ServerStatus
{
    public class GetServerLogsRequestHandler : IHandleRequest<GetServerLogsRequest, GetServerLogsResponse>
    {
        readonly IAccessChecker<SystemReport> accessChecker;

        public GetServerLogsRequestHandler(IAccessChecker<SystemReport> accessChecker)
        {
            this.accessChecker = accessChecker;
        }
        public async Task<GetServerLogsResponse> Handle(GetServerLogsRequest request, CancellationToken cancellationToken)
        {
            // No awaits are needed; this keeps the method async to match the handler interface.
            await Task.CompletedTask;

            // Access is checked before any log is read.
            accessChecker.AssertCanView(new());

            var (skip, take) = request.GetPaginationValues();

            // Sorting happens before Skip and Take, so page one holds the newest entries whatever
            // order the sink returns them in.
            return new GetServerLogsResponse(
                Octopus.Logging.RecentInMemorySink.Instance.GetRecentActivityLogs()
                    .Select(e => new ActivityLogElement
                    {
                        MessageText = e.MessageText,
                        Category = e.Category.ToString(),
                        OccurredAt = e.OccurredAt,
                        Detail = request.IncludeDetail ? e.Detail : null
                    })
                    .OrderByDescending(e => e.OccurredAt)
                    .Skip(skip)
                    .Take(take)
                    .ToArray());
        }
    }
}
