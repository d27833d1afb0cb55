/*
 * Exports a user's permissions as a CSV download. The mediator supplies the permission rows, the
 * injected clock supplies the time used in the file name, and both go into a CsvFileResult.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.UserPermissions.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Swagger;
using Octopus.Time;

namespace CalvaDor.Web.Controllers.UserPermissions;

public class ExportUserPermissionsController : MixedScopedApiController
{
    readonly IMediator mediator;
    /// <summary>
    /// The time stamp is read from IClock, so whatever clock is injected decides the name.
    /// </summary>
    readonly IClock clock;

    public ExportUserPermissionsController(IMediator mediator, IClock clock)
    {
        this.mediator = mediator;
        this.clock = clock;
    }

    [OpenApiResponseFile(typeof(CsvFileResult), 200, "Success", "string", "text/csv", "application/json")]
    [HttpGet("users/{id}/permissions/export")]
    public async Task<CsvFileResult> ExportUserPermissions(ExportUserPermissionsRequest request, CancellationToken cancellationToken)
    {
        var response = await mediator.Request(request, cancellationToken);
        // The format gives year_month_day, a double underscore, 24-hour hour_minute_second, and
        // then a literal _UTC, all taken from the UTC reading.
        var fileName = $"Permissions_export_{clock.GetUtcTime():yyyy_MM_dd__HH_mm_ss_UTC}.csv";

        return new CsvFileResult(response.Permissions, fileName);
    }
}
