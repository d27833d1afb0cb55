/*
 * A strongly typed, case-insensitive string ID for detected server task anomalies, plus a
 * conversion from raw strings.
 */
using System.Diagnostics.CodeAnalysis;
using CalvaDor.MessageContracts;
using Octopus.TinyTypes;

namespace Octopus.Core.Features.ExecutionAnomalyDetection.MessageContracts;

public class DetectedServerTaskAnomalyId : CaseInsensitiveStringTinyType, IIdTinyType
{
    public DetectedServerTaskAnomalyId(string value) : base(value)
    {
    }
}

public static class DetectedServerTaskAnomalyIdExtensionMethods
{
    [return: NotNullIfNotNull(nameof(value))]
    public static DetectedServerTaskAnomalyId ToDetectedServerTaskAnomalyId(this string? value)
    {
        // Null, empty or whitespace-only input gives null rather than an ID; for example, "  "
        // returns null.
        return string.IsNullOrWhiteSpace(value) ? null : new DetectedServerTaskAnomalyId(value);
    }
}
