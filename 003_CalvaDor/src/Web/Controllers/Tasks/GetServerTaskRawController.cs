/*
 * Returns the raw text of a server task as a downloadable file. The mediator supplies the text and
 * a preferred file name. The controller encodes the text as UTF-8 bytes and wraps them in a
 * FileContentResult whose download name is that preferred name.
 */
using System.Text;
using Microsoft.Net.Http.Headers;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts.Features.ServerTasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ServerTasks.MessageContracts;

namespace CalvaDor.Web.Controllers.Tasks;

public class GetServerTaskRawController : MixedScopedApiController
{
    readonly IMediator mediator;
    public GetServerTaskRawController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpGet("tasks/{id}/raw")]
    public async Task<FileResult> GetServerTaskRaw(GetServerTaskRawRequest request, CancellationToken cancellationToken)
    {
        var response = await mediator.Request<GetServerTaskRawRequest, GetServerTaskRawResponse>(request, cancellationToken);

        // The declared charset is UTF-8 so that clients decode the body the same way Encoding.UTF8
        // encoded it on the next line.
        var mediaTypeHeaderValue = new MediaTypeHeaderValue("text/plain") { Encoding = Encoding.UTF8 };
        return new FileContentResult(Encoding.UTF8.GetBytes(response.Contents), mediaTypeHeaderValue)
        {
            FileDownloadName = response.PreferredFileName
        };
    }
}
