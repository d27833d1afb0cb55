/*
 * Serves installation history over GET installationhistory. It hands the bound request to the
 * mediator and returns only the Installations array from the response, so callers get a bare array
 * rather than the whole response object.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.InstallationHistory.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.InstallationHistory
{
    public class GetInstallationHistoryBffController : SystemScopedBffController
    {
        readonly IMediator mediator;

        public GetInstallationHistoryBffController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("installationhistory")]
        public async Task<InstallationData[]> GetInstallationHistoryBff(
            GetInstallationHistoryBffRequest request, CancellationToken cancellationToken)
            => (await mediator.Request(request, cancellationToken)).Installations;
    }
}
