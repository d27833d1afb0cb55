/*
 * Reads an audit stream configuration that arrives as an interface type. It loads the whole JSON
 * object and picks a concrete resource by which endpoint property is present, trying
 * OpenTelemetry, then Splunk, then Sumo Logic. Because of that order, a payload carrying both an
 * OpenTelemetry and a Splunk endpoint becomes an OpenTelemetry resource. CanWrite is false, so
 * Newtonsoft never routes writing through this converter. CanConvert matches only the exact
 * interface type, not implementations of it.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Resources.AuditStream.MessageContracts;
using System;
using System.Collections.Generic;
using CalvaDor.MessageContracts;
using Serilog.Sinks.OpenTelemetry;

namespace Octopus.Core.Serialization.Json;

public class AuditStreamConfigurationConverter : JsonConverter
{
    public override bool CanWrite => false;

    public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
    {
        throw new NotImplementedException($"CanWrite is set to false. A custom write converter is not required for {typeof(IAuditStreamConfigurationResource)}");
    }

    public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
    {
        // A JSON null yields a null configuration rather than an error.
        if (reader.TokenType == JsonToken.Null)
            return null;

        // Loading the object consumes the whole token, so each branch below can probe properties
        // by name in any order.
        var obj = JObject.Load(reader);
        if (obj.Value<string?>(nameof(OpenTelemetryAuditStreamConfigurationResource.OpenTelemetryEndpoint)) != null)
            return new OpenTelemetryAuditStreamConfigurationResource
            {
                OpenTelemetryEndpoint = obj.Value<string?>(nameof(OpenTelemetryAuditStreamConfigurationResource.OpenTelemetryEndpoint)) ?? throw new Exception("Endpoint required"),
                OpenTelemetryProtocol = obj.Value<string?>(nameof(OpenTelemetryAuditStreamConfigurationResource.OpenTelemetryProtocol))?.ToEnum<OtlpProtocol>() ?? OtlpProtocol.HttpProtobuf,
                OpenTelemetryHeaders = obj.Value<JObject?>(nameof(OpenTelemetryAuditStreamConfigurationResource.OpenTelemetryHeaders))?.ToObject<Dictionary<string, string>>() ?? new Dictionary<string, string>(),
                OpenTelemetrySecret = obj.Value<JObject?>(nameof(OpenTelemetryAuditStreamConfigurationResource.OpenTelemetrySecret))?.ToObject<SensitiveValue?>()
            };
        // Reached only when no OpenTelemetry endpoint string is present.
        if (obj.Value<string?>(nameof(SplunkAuditStreamConfigurationResource.SplunkEndpoint))! != null)
        {
            // The token is read as a nested object and converted to SensitiveValue.
            var splunkTokenObj = obj.Value<JObject>(nameof(SplunkAuditStreamConfigurationResource.SplunkEventCollectorToken));
            return new SplunkAuditStreamConfigurationResource
            {
                SplunkEndpoint = obj.Value<string>(nameof(SplunkAuditStreamConfigurationResource.SplunkEndpoint)),
                SplunkEventCollectorToken = splunkTokenObj.ToObject<SensitiveValue>()
            };
        }

        // Unlike the two branches above, the Sumo Logic endpoint is probed as a JSON object, and
        // that object itself becomes the SensitiveValue endpoint.
        if (obj.Value<JObject>(nameof(SumoLogicAuditStreamConfigurationResource.SumoLogicEndpoint)) != null)
        {
            var sumoLogicTokenObj = obj.Value<JObject>(nameof(SumoLogicAuditStreamConfigurationResource.SumoLogicEndpoint));
            return new SumoLogicAuditStreamConfigurationResource
            {
                SumoLogicEndpoint = sumoLogicTokenObj.ToObject<SensitiveValue>()
            };
        }

        // Any object matching none of the three shapes is rejected, with the received JSON
        // included in the message.
        throw new DomainException($"Unable to parse audit stream configuration. Received JSON: {obj}");
    }

    public override bool CanConvert(Type objectType)
    {
        return typeof(IAuditStreamConfigurationResource) == objectType;
    }
}
