/*
 * Serilog filter that drops Information, Debug and Verbose events whose source context starts with
 * Grpc.AspNetCore, so only Warning, Error and Fatal events from that source pass; events from any
 * other source pass unchanged.
 */
using System;
using Octopus.Logging;
using Serilog.Core;
using Serilog.Events;

namespace CalvaDor.Infrastructure.Logging;

public class GrpcEventLogFilter : ILogEventFilter
{
    public bool IsEnabled(LogEvent logEvent)
    {
        var sourceContext = LogEventExtensionMethods.TryGetSourceContext(logEvent);
        // An event with no source context is treated as not coming from gRPC, so it always passes.
        if (sourceContext != null && sourceContext.StartsWith("Grpc.AspNetCore"))
            return IsImportant(logEvent);

        return true;
    }

    static bool IsImportant(LogEvent logEvent)
    {
        return logEvent.Level switch
        {
            LogEventLevel.Error => true,
            LogEventLevel.Fatal => true,
            LogEventLevel.Warning => true,
            LogEventLevel.Information => false,
            LogEventLevel.Debug => false,
            LogEventLevel.Verbose => false,
            _ => false
        };
    }
}
