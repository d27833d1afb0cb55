/*
 * Serves GET tenants/csv: the mediator builds the export rows and the file name, and the action
 * wraps both in a CsvFileResult.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Tenants.Bff.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Binders;

namespace CalvaDor.Web.Controllers.Tenants.Bff
{
    public class GetTenantsCsvExportController : SpaceScopedBffController
    {
        readonly IMediator mediator;

        public GetTenantsCsvExportController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// Only FilterByTags and FilterByExcludedTags are named for the comma-delimited binder,
        /// passed here as an explicit array instead of separate arguments.
        /// </summary>
        [HttpGet("tenants/csv")]
        public async Task<CsvFileResult> GetTenantsCsvExport([StringDelimitedByCommaSupportEnabled(new[] { nameof(GetTenantsCsvExportRequest.FilterByTags), nameof(GetTenantsCsvExportRequest.FilterByExcludedTags) })] GetTenantsCsvExportRequest request, CancellationToken cancellationToken)
        {
            var response = await mediator.Request(request, cancellationToken);
            // Rows and name come straight from the response; this action does no formatting
            // itself.
            return new CsvFileResult(response.TenantCsvRows, response.CsvFileName);
        }
    }
}
