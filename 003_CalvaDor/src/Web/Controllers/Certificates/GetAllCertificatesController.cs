/*
 * Returns every certificate in the space as a flat read-only collection and unwraps the mediator
 * response. The route carries a data-version cache attribute keyed to the Certificate model, and
 * the request binds its Ids property through the comma-delimited binder.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Certificates.MessageContracts;
using Octopus.Core.Model;
using Octopus.Core.Resources;
using CalvaDor.Caching.DataVersion;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.Web.Infrastructure.Binders;

namespace CalvaDor.Web.Controllers.Certificates
{
    public class GetAllCertificatesController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public GetAllCertificatesController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// The cache attribute is tied to typeof(Certificate). The parameter attribute names
        /// GetAllCertificatesRequest.Ids through nameof, so renaming that property keeps the binder
        /// target in step.
        /// </summary>
        [HttpGet("certificates/all")]
        [DataVersionCacheEnabled(typeof(Certificate))]
        public async Task<IReadOnlyCollection<CertificateResource>> GetAllCertificates([StringDelimitedByCommaSupportEnabled(nameof(GetAllCertificatesRequest.Ids))] GetAllCertificatesRequest request, CancellationToken cancellationToken)
        {
            var response = await mediator.Request(request, cancellationToken);
            return response.Certificates;
        }
    }
}
