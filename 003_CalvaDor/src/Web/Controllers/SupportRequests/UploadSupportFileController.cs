/*
 * Accepts a support file as multipart form data, sends the bound command through the mediator and
 * returns the handler's response. It shares the ExperimentalApi mark and InAppSupportFeatureToggle
 * gate of the support-request create endpoint.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.SupportRequests;
using Octopus.FeatureToggles;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts.Features.SupportRequests;

namespace CalvaDor.Web.Controllers.SupportRequests;

[ExperimentalApi]
[FeatureToggle(typeof(InAppSupportFeatureToggle))]
public class UploadSupportFileController : SystemScopedApiController
{
    private readonly IMediator mediator;

    public UploadSupportFileController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpPost("support/file")]
    [Consumes("multipart/form-data")]
    public async Task<UploadSupportFileResponse> UploadSupportFile(UploadSupportFileCommand command, CancellationToken cancellationToken)
    {
        return await mediator.Do<UploadSupportFileCommand, UploadSupportFileResponse>(command, cancellationToken);
    }
}
