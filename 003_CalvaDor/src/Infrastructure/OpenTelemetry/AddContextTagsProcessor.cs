/*
 * OpenTelemetry processor that copies the current handler context's tags onto each activity as it
 * ends, when a context exists.
 */
using System.Diagnostics;
using Octopus.Core.Infrastructure.ServiceBus.Logging;
using OpenTelemetry;

namespace CalvaDor.Infrastructure.OpenTelemetry;

public class AddContextTagsProcessor :
    BaseProcessor<Activity>
{
    public override void OnEnd(Activity data)
    {
        HandlerActivityContext.Current?.ApplyTagsTo(data);
    }
}
