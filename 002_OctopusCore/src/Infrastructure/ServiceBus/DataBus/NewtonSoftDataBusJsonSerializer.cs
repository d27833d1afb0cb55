/*
 * Converts claim-check property values to and from JSON with Newtonsoft, using the injected
 * settings. Each call runs inside its own tracing activity. Both directions wrap the caller's
 * stream with leaveOpen set to true, so disposing the reader or writer leaves that stream open for
 * the caller.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using NServiceBus.ClaimCheck;
using Octopus.Core.Infrastructure.ServiceBus.OpenTelemetry;

namespace Octopus.Core.Infrastructure.ServiceBus.DataBus;

/// <summary>
/// Based on: https://github.com/Particular/NServiceBus.Newtonsoft.Json/blob/master/src/NServiceBus.Newtonsoft.Json/NewtonsoftSerializer.cs
/// </summary>
public class NewtonSoftDataBusJsonSerializer : IClaimCheckSerializer
{
    private readonly JsonSerializerSettings settings;

    public NewtonSoftDataBusJsonSerializer(JsonSerializerSettings settings)
    {
        this.settings = settings;
    }

    public string ContentType => "application/json";

    public object Deserialize(Type propertyType, Stream stream)
    {
        using (ServiceBusActivitySource.Source.StartActivity("NewtonSoftDataBusJsonSerializer.DeserializeStream"))
        {
            using (var reader = new JsonTextReader(new StreamReader(stream, leaveOpen: true)))
            {
                // A serializer is built from the shared settings on every call, so nothing mutable
                // is kept between calls.
                var jsonSerializer = JsonSerializer.Create(settings);
                var result = jsonSerializer.Deserialize(reader, propertyType);
                // A JSON null literal, or a stream with no content, deserializes to null and is
                // rejected here instead of being returned.
                if (result == null)
                    throw new InvalidOperationException("DataBus does not support null properties.");
                return result;
            }
        }
    }

    public void Serialize(object databusProperty, Stream stream)
    {
        using (ServiceBusActivitySource.Source.StartActivity("NewtonSoftDataBusJsonSerializer.SerializeStream"))
        {
            // Disposing the JsonTextWriter at the end of this block flushes the buffered text into
            // the stream. The stream itself stays open because the StreamWriter was created with
            // leaveOpen.
            using (var writer = new JsonTextWriter(new StreamWriter(stream, leaveOpen: true)))
            {
                var jsonSerializer = JsonSerializer.Create(settings);
                jsonSerializer.Serialize(writer, databusProperty);
            }
        }
    }
}
