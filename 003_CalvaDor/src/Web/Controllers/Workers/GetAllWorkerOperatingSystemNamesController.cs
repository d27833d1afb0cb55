/*
 * Returns the operating system names of workers as a string array at
 * workers/operatingsystem/names/all. The bound request goes through the mediator and the response
 * is unwrapped to Names.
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
    public class GetAllWorkerOperatingSystemNamesController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public GetAllWorkerOperatingSystemNamesController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// The data-version caching attribute is tied to the Worker model type, the same type the
        /// shell-names and all-workers endpoints use.
        /// </summary>
        [DataVersionCacheEnabled(typeof(Worker))]
        [HttpGet("workers/operatingsystem/names/all")]
        public async Task<string[]> GetAllWorkerOperatingSystemNames(GetAllWorkerOperatingSystemNamesRequest request, CancellationToken cancellationToken)
        {
            // No properties are listed for comma-delimited binding on this request.
            var response = await mediator.Request<GetAllWorkerOperatingSystemNamesRequest, GetAllWorkerOperatingSystemNamesResponse>(request, cancellationToken);
            return response.Names;
        }
    }
}
