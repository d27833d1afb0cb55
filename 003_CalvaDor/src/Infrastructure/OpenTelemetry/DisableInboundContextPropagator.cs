using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using CalvaDor.Web;

namespace CalvaDor.Infrastructure.OpenTelemetry;

/// <summary>
/// Disables the built-in W3C compliant propagation API from reading the inbound trace parent.
/// </summary>
/// <remarks>
/// The built-in propagation API is W3C compliant and will always pick up and continue an inbound trace parent,
/// otherwise it will automatically create a new trace parent.
/// ASP.NET Core instrumentation will track these incoming requests as new root spans.
/// We need finer control with how and when we accept inbound trace context.
/// </remarks>
public class DisableInboundContextPropagator : DistributedContextPropagator
{
    /// <summary>
    /// The runtime default propagator handles extraction for frontend requests and all injection.
    /// </summary>
    private readonly DistributedContextPropagator legacy = CreateDefaultPropagator();

    public override IReadOnlyCollection<string> Fields { get; } = new[] { "traceparent" };
    
    /// <summary>
    /// This is the magic, we remove all registrations of <see cref="DistributedContextPropagator"/>
    /// and register the propagation implementation that has custom logic on how and when
    /// inbound trace context should be extracted.
    /// </summary>
    public static void ConfigureServices(IServiceCollection services)
    {
        // Every existing registration is removed first, so this type is the only propagator the
        // container resolves.
        services.RemoveAll<DistributedContextPropagator>();
        
        services.AddSingleton<DistributedContextPropagator, DisableInboundContextPropagator>();
    }
    
    public override IEnumerable<KeyValuePair<string, string>> ExtractBaggage(object? carrier,
        PropagatorGetterCallback? getter)
    {
        // Inbound baggage is always dropped, even from the frontend.
        return [];
    }
    
    /// <summary>
    /// Inbound trace context is accepted only when the user agent is identified as the web
    /// frontend; other callers start new root traces.
    /// </summary>
    public override void ExtractTraceIdAndState(object? carrier, PropagatorGetterCallback? getter, out string? traceId, out string? traceState)
    {
        // With no getter, headers cannot be read, so the request is treated as not from the
        // frontend.
        if (getter != null && UserAgentParser.GuessUserAgent(carrier, getter.Invoke) == UserAgentParser.UserAgent.OctopusFrontend)
        {
            legacy.ExtractTraceIdAndState(carrier, getter, out traceId, out traceState);
            return;
        }
        traceId = null;
        traceState = null;
    }

    /// <summary>
    /// Outbound context is always injected, so downstream calls still continue this trace.
    /// </summary>
    public override void Inject(Activity? activity, object? carrier, PropagatorSetterCallback? setter)
    {
        legacy.Inject(activity, carrier, setter);
    }
}
