/*
 * Returns worker shell names as a string array at workers/operatingsystem/shells/all. The bound
 * request goes through the mediator and the response is unwrapped to ShellNames.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Workers.MessageContracts;
using Octopus.Core.Model.Machines.Workers;
using CalvaDor.Caching.DataVersion;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.Workers
{
    public class GetAllWorkerOperatingSystemShellNamesController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public GetAllWorkerOperatingSystemShellNamesController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// The caching attribute uses the Worker model type, matching the operating-system-names
        /// endpoint. The multi-segment literal route does not collide with workers/{id}, which has
        /// only two segments.
        /// </summary>
        [DataVersionCacheEnabled(typeof(Worker))]
        [HttpGet("workers/operatingsystem/shells/all")]
        public async Task<string[]> GetAllWorkerOperatingSystemShellNames(GetAllWorkerOperatingSystemShellNamesRequest request, CancellationToken cancellationToken)
        {
            // The ShellNames property of the response is the array returned to the client.
            var response = await mediator.Request<GetAllWorkerOperatingSystemShellNamesRequest, GetAllWorkerOperatingSystemShellNamesResponse>(request, cancellationToken);
            return response.ShellNames;
        }
    }
}
