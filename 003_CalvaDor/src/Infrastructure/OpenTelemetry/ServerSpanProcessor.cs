/*
 * Adds cloud identity tags to each activity as it starts. The values are read once, when the
 * processor is constructed, and a null or empty value adds no tag.
 */
using System.Diagnostics;
using OpenTelemetry;

namespace CalvaDor.Infrastructure.OpenTelemetry;

public class ServerSpanProcessor : BaseProcessor<Activity>
{
    private readonly CloudSerilogProperties cloudSerilogProperties = CloudSerilogProperties.Read();

    public override void OnStart(Activity activity)
    {
        var shortId = cloudSerilogProperties.ShortId;
        if (!string.IsNullOrEmpty(shortId))
        {
            // The same short id is written under both a camel-case and a snake_case tag name, so a
            // query on either name finds it.
            activity.AddTag("octopus.cloud.shortId", shortId);
            activity.AddTag("octopus.cloud.short_id", shortId);
        }

        var reef = cloudSerilogProperties.Reef;
        if (!string.IsNullOrEmpty(reef))
        {
            activity.AddTag("octopus.cloud.reef", reef);
        }
    }
}
