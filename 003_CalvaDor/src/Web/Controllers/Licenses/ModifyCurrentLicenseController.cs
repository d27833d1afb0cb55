/*
 * Handles an HTTP PUT to licenses/licenses-current for the current license. It sends the bound
 * command through the mediator's Do call and returns the LicenseResource from the response.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Licensing.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Licenses
{
    public class ModifyCurrentLicenseController : SystemScopedApiController
    {
        readonly IMediator mediator;
        public ModifyCurrentLicenseController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpPut("licenses/licenses-current")]
        public async Task<LicenseResource> ModifyCurrentLicense(ModifyCurrentLicenseCommand command, CancellationToken cancellationToken)
        {
            // The returned LicenseResource comes from the mediator response, not from the command
            // the client sent.
            return (await mediator.Do<ModifyCurrentLicenseCommand, ModifyCurrentLicenseResponse>(command, cancellationToken)).Resource;
        }
    }
}
