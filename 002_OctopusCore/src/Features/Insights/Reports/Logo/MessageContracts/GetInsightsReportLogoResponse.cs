/*
 * Holds the logo content returned for a report, with the stream and its MIME type.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using System.ComponentModel.DataAnnotations;
using System.IO;

namespace Octopus.Core.Features.Insights.Reports.Logo.MessageContracts;

[Experimental]
[MessageContract]
public class GetInsightsReportLogoResponse
{
    public GetInsightsReportLogoResponse(string mimeType)
    {
        MimeType = mimeType;
    }

    protected GetInsightsReportLogoResponse()
    {
    }

    /// <summary>
    /// Left null when the report has neither a complete icon nor an uploaded attachment. `MimeType`
    /// is still set to "image/svg+xml" in that case.
    /// </summary>
    [Optional]
    public Stream? FileStream { get; set; }

    [Required]
    public string MimeType { get; set; }
}
