/*
 * Validates a Git ref using the version 2 command and response types, sending the bound command
 * through the mediator's Do path. It sits on the space-scoped BFF base rather than the
 * default-space API base of the first version, and its action carries AllowGuest.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Spaces;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.Web.Infrastructure.Security;
using Octopus.Core.Features.Projects;

namespace CalvaDor.Web.Controllers.Projects
{
    public class ValidateGitRefV2Controller : SpaceScopedBffController
    {
        readonly IMediator mediator;

        public ValidateGitRefV2Controller(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpPost("projects/{projectId}/git/validate/v2")]
        [AllowGuest]
        public async Task<ValidateGitRefResponseV2> ValidateGitRef(ValidateGitRefCommandV2 command, CancellationToken cancellationToken)
        {
            return await mediator.Do<ValidateGitRefCommandV2, ValidateGitRefResponseV2>(command, cancellationToken);
        }
    }
}
