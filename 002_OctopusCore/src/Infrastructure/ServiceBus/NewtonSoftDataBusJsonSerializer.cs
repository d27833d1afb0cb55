/*
 * Converts claim-check property values to and from JSON with a default Newtonsoft serializer, each
 * call inside its own tracing activity.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using NServiceBus.ClaimCheck;
using Octopus.Core.Infrastructure.ServiceBus.OpenTelemetry;

namespace Octopus.Core.Infrastructure.ServiceBus
{
    /// <summary>
    /// Serializes our data bus properties. These properties are POCOs
    /// </summary>
    public class NewtonSoftDataBusJsonSerializer : IClaimCheckSerializer
    {
        public string ContentType => "application/json";

        public object Deserialize(Type propertyType, Stream stream)
        {
            using var activity = ServiceBusActivitySource.Source.StartActivity(nameof(NewtonSoftDataBusJsonSerializer) + ".DeserializeStream");

            // leaveOpen keeps the caller's stream usable after the reader is disposed at the end
            // of the method.
            using var reader = new JsonTextReader(new StreamReader(stream, leaveOpen: true));

            var serializer = new JsonSerializer();
            // A JSON null throws instead of returning null.
            if (serializer.Deserialize(reader, propertyType) is { } result)
                return result;

            throw new InvalidOperationException("DataBus does not support null properties.");
        }

        public void Serialize(object databusProperty, Stream stream)
        {
            using var activity = ServiceBusActivitySource.Source.StartActivity(nameof(NewtonSoftDataBusJsonSerializer) + ".SerializeStream");

            // Disposing the writer at the end of the method flushes the JSON into the stream,
            // while leaveOpen keeps the stream itself open.
            using var writer = new JsonTextWriter(new StreamWriter(stream, leaveOpen: true));
            
            var serializer = new JsonSerializer();
            serializer.Serialize(writer, databusProperty);
        }
    }
}
