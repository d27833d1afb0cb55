// Stand-in for the Octopus.Node library (outside code that no registry here serves): written from this program's calls.
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using OpenTelemetry;

namespace Octopus.Node;

/// <summary>
/// Whether exceptions are attached to spans automatically. Read once, when the class is first
/// touched: only "true" (any case) in OCTOPUS__Diagnostics__AutomaticExceptionProcessorEnabled
/// turns it on.
/// </summary>
public static class AutomaticExceptionProcessorEnvironmentVariable
{
    public static bool IsEnabled { get; } =
        string.Equals(
            Environment.GetEnvironmentVariable("OCTOPUS__Diagnostics__AutomaticExceptionProcessorEnabled") ?? "false",
            "true",
            StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Attaches to a span the exception that made it fail. While enabled, every exception thrown is
/// remembered against the activity that was current where it was thrown; when a span ends with an
/// error status and has no exception event of its own, the last exception remembered for it is added
/// as its exception event.
/// </summary>
public class AutomaticExceptionProcessor : BaseProcessor<Activity>
{
    static readonly ConditionalWeakTable<Activity, Exception> LastThrown = new();
    static readonly object Sync = new();
    static bool enabled;

    public static void Enable()
    {
        lock (Sync)
        {
            if (enabled) return;
            AppDomain.CurrentDomain.FirstChanceException += OnFirstChanceException;
            enabled = true;
        }
    }

    public static void Disable()
    {
        lock (Sync)
        {
            if (!enabled) return;
            AppDomain.CurrentDomain.FirstChanceException -= OnFirstChanceException;
            enabled = false;
        }
    }

    static void OnFirstChanceException(object? sender, FirstChanceExceptionEventArgs e)
    {
        var activity = Activity.Current;
        if (activity is { IsAllDataRequested: true })
            LastThrown.AddOrUpdate(activity, e.Exception);
    }

    public override void OnEnd(Activity activity)
    {
        if (!LastThrown.TryGetValue(activity, out var exception)) return;
        LastThrown.Remove(activity);

        if (activity.Status != ActivityStatusCode.Error) return;
        if (activity.Events.Any(e => e.Name == "exception")) return;
        activity.AddException(exception);
    }
}
