using System.Diagnostics;
using OpenTelemetry.Trace;

namespace CalvaDor.Infrastructure.OpenTelemetry;

public static partial class OtlpJsonTraceSerializer
{
    /// <summary>
    /// Writes the span's OTLP status: the activity's own status when it has one, otherwise the one
    /// taken from the otel.status_code / otel.status_description tags. An unset status writes
    /// nothing, and a message goes only with an error, as OTLP defines.
    /// </summary>
    private static void WriteStatus(Activity activity, StatusCode? statusCode, string? statusMessage)
    {
        int code;
        string? message;
        switch (activity.Status)
        {
            case ActivityStatusCode.Ok:
                code = 1;
                message = null;
                break;
            case ActivityStatusCode.Error:
                code = 2;
                message = activity.StatusDescription;
                break;
            default:
                code = statusCode switch
                {
                    StatusCode.Ok => 1,
                    StatusCode.Error => 2,
                    _ => 0
                };
                message = code == 2 ? statusMessage : null;
                break;
        }

        if (code == 0)
            return;

        writer!.WriteStartObject(Keys.Status);
        if (message is not null)
            writer.WriteString(Keys.Message, message);
        writer.WriteNumber(Keys.Code, code);
        writer.WriteEndObject();
    }
}
