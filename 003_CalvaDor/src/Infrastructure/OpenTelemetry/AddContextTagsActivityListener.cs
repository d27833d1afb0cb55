/*
 * Copies the current handler context's tags onto each stopped activity from any source; disposing
 * the listener that Start returns detaches it.
 */
using System;
using System.Diagnostics;
using Octopus.Core.Infrastructure.ServiceBus.Logging;

namespace CalvaDor.Infrastructure.OpenTelemetry;

public static class AddContextTagsActivityListener
{
    public static IDisposable Start()
    {
        var activityListener = new ActivityListener
        {
            ShouldListenTo = _ => true,
            ActivityStopped = OnActivityStopped,
        };
        ActivitySource.AddActivityListener(activityListener);
        return activityListener;
    }

    internal static void OnActivityStopped(Activity data)
    {
        // When no handler context is current, the stopped activity is left unchanged.
        HandlerActivityContext.Current?.ApplyTagsTo(data);
    }
}
