/*
 * Resolves a defect on a release by running the resolve command through the mediator and returning
 * the resulting defect resource.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Releases.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Releases
{
    public class ResolveReleaseDefectController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public ResolveReleaseDefectController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpPost("releases/{releaseId}/defects/resolve")]
        public async Task<Core.Resources.DefectResource> ResolveReleaseDefect(ResolveReleaseDefectCommand command, CancellationToken cancellationToken)
        {
            var result = await mediator.Do(command, cancellationToken);
            return result.Defect;
        }
    }
}
