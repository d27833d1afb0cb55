/*
 * Defines the typed id for insights reports, which uses the prefix "InsightsReports-". Its
 * constructor is internal, so code outside the assembly creates ids through `ToInsightsReportId`.
 */
using CalvaDor.MessageContracts;
using Octopus.TinyTypes;
using System.Diagnostics.CodeAnalysis;

namespace Octopus.Core.Features.Insights.Reports.MessageContracts;

public class InsightsReportId : PrefixedNumericStringTinyType, IIdTinyType
{
    internal InsightsReportId(string value)
        : base(value, "InsightsReports-")
    {
    }
}

public static class InsightsReportIdExtensionMethods
{
    [return: NotNullIfNotNull(nameof(value))]
    public static InsightsReportId? ToInsightsReportId(this string? value)
    {
        // A null, empty or whitespace-only string, such as "   ", gives null instead of an id.
        return string.IsNullOrWhiteSpace(value) ? null : new InsightsReportId(value);
    }
}
