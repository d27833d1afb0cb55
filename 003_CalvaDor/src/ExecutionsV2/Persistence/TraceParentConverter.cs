using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Octopus.Diagnostics.OpenTelemetry;

namespace CalvaDor.ExecutionsV2.Persistence
{
    /// <summary>
    /// Stores a trace parent in its W3C text form (version-traceid-spanid-flags).
    /// </summary>
    public class TraceParentConverter : ValueConverter<TraceParent, string>
    {
        public TraceParentConverter() : base(traceParent => traceParent.ToString(),
            value => TraceParent.Parse(value))
        {
        }
    }
}
