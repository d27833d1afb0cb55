/*
 * Response for the tenant CSV export, carrying a file name and the rows to write.
 */
using System.ComponentModel.DataAnnotations;
using System.Linq;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.Tenants.Bff.MessageContracts;

[MessageContract]
[Experimental]
public class GetTenantsCsvExportResponse
{
    public GetTenantsCsvExportResponse(string csvFileName, IEnumerable<TenantCsvExportRow> tenantCsvRows)
    {
        CsvFileName = csvFileName;
        TenantCsvRows = tenantCsvRows;
    }

    /// <summary>
    /// Both required members get a value here, a fixed default name and an empty row sequence, so
    /// neither is null.
    /// </summary>
    protected GetTenantsCsvExportResponse()
    {
        CsvFileName = "Octopus-Tenants-Default-Time.csv";
        TenantCsvRows = Enumerable.Empty<TenantCsvExportRow>();
    }

    [Required] public string CsvFileName { get; set; }

    /// <summary>
    /// The sequence passed to the constructor is stored as is, without copying.
    /// </summary>
    [Required] public IEnumerable<TenantCsvExportRow> TenantCsvRows { get; set; }
}
