/*
 * Accepts uploaded task log files on a system-scoped BFF endpoint and hands them to the mediator
 * for parsing as one ParseTaskLogsCommand. The public action only delegates to Execute. Execute
 * reads every multipart form file fully into memory, keyed by its form field name, and then sends
 * the command.
 */
using Octopus.Core.Features.Diagnostics.TaskLogs.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Web.Api.Features;
using Microsoft.AspNetCore.Mvc;

namespace CalvaDor.Web.Controllers.Tasks;

public class ParseTaskLogsController : SystemScopedBffController
{
    readonly IMediator mediator;
    public ParseTaskLogsController(IMediator mediator)
    {
        this.mediator = mediator;
    }
    
    [HttpPost("diagnostics/parse-task-logs")]
    [Consumes("multipart/form-data")]
    public async Task<ParseTaskLogsResponse> ParseTaskLogs(CancellationToken cancellationToken)
    {
        return await this.Execute(cancellationToken);
    }

    async Task<ParseTaskLogsResponse> Execute(CancellationToken cancellationToken)
    {
        var files = new Dictionary<string, byte[]>();

        foreach (var formFile in HttpContext.Request.Form.Files)
        {
            await using var fileStream = formFile.OpenReadStream();
            // The buffer is sized from the stream length, and ReadExactlyAsync either fills all of
            // it or throws. An upload is therefore held whole in memory.
            var rawTaskLogBytes = new byte[fileStream.Length];
            await fileStream.ReadExactlyAsync(rawTaskLogBytes, cancellationToken);
            // Dictionary.Add throws ArgumentException if two uploaded files share a form field
            // name.
            files.Add(formFile.Name, rawTaskLogBytes);
        }

        return await mediator.Do<ParseTaskLogsCommand, ParseTaskLogsResponse>(new ParseTaskLogsCommand(files), cancellationToken);
    }
}
