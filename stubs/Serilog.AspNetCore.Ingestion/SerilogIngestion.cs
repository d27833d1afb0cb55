// Stand-in for the Serilog ingestion middleware (outside code that no registry here serves): written from this program's calls.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Serilog.Events;
using Serilog.Formatting.Compact.Reader;

namespace Serilog.AspNetCore.Ingestion;

public class SerilogIngestionOptions
{
    /// <summary>The path the events are posted to.</summary>
    public string EndpointPath { get; set; } = "/ingest";

    /// <summary>
    /// The name of the property added to every ingested event, holding the address of the client
    /// that posted it, so that ingested events can be told from the server's own.
    /// </summary>
    public string OriginPropertyName { get; set; } = "Origin";
}

public static class SerilogIngestionApplicationBuilderExtensions
{
    /// <summary>
    /// Accepts log events POSTed as compact JSON (one event per line) and writes them to the
    /// application's Serilog logger.
    /// </summary>
    public static IApplicationBuilder UseSerilogIngestion(this IApplicationBuilder app, Action<SerilogIngestionOptions>? configureOptions = null)
    {
        var options = new SerilogIngestionOptions();
        configureOptions?.Invoke(options);
        return app.Use(next => context => Ingest(context, options));
    }

    static async Task Ingest(HttpContext context, SerilogIngestionOptions options)
    {
        if (!HttpMethods.IsPost(context.Request.Method))
        {
            context.Response.StatusCode = StatusCodes.Status405MethodNotAllowed;
            return;
        }

        var origin = context.Connection.RemoteIpAddress?.ToString() ?? "unknown";
        var events = new List<LogEvent>();
        using (var body = new StreamReader(context.Request.Body))
        {
            var text = await body.ReadToEndAsync(context.RequestAborted);
            try
            {
                using var reader = new LogEventReader(new StringReader(text));
                while (reader.TryRead(out var logEvent))
                    events.Add(logEvent);
            }
            catch (Exception ex) when (ex is JsonException or InvalidDataException or FormatException)
            {
                context.Response.StatusCode = StatusCodes.Status400BadRequest;
                await context.Response.WriteAsync("The body is not a sequence of compact JSON log events: " + ex.Message, context.RequestAborted);
                return;
            }
        }

        foreach (var logEvent in events)
        {
            logEvent.AddOrUpdateProperty(new LogEventProperty(options.OriginPropertyName, new ScalarValue(origin)));
            Log.Logger.Write(logEvent);
        }

        context.Response.StatusCode = StatusCodes.Status204NoContent;
    }
}
