/*
 * Turns a stored audit stream configuration into its API resource, always with a self link to the
 * system-level audit stream configuration route. When a stream is set, its concrete type picks the
 * matching resource shape: OpenTelemetry, Splunk or Sumo Logic. Any other type throws. Description
 * and Active are copied only after a stream resource has been built.
 */
using System;
using System.Linq;
using Octopus.Core.Auditing.AuditStream;
using Octopus.Core.Resources.AuditStream.MessageContracts;
using Octopus.Core.Routes;
using Octopus.Core.Util;
using CalvaDor.Extensibility.HostServices.Mapping;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Mapping.Mappings.AuditStreamConfigurationMappings
{
    public static class AuditStreamConfigurationExtensionMethods
    {
        public static AuditStreamConfigurationResource ToAuditStreamConfigurationResource(this Octopus.Core.Auditing.AuditStream.AuditStreamConfiguration source)
        {
            var streamConfiguration = source.StreamConfiguration;

            var resource = new AuditStreamConfigurationResource
            {
                Links = LinkCollection.Self(
                    UrlTemplate.Resolve(
                        Route.Api.ForSystem()
                            .AuditStreamConfiguration
                            .Template,
                        new { })),
            };

            // With no stream configured, the resource carries only its self link, and Description,
            // StreamConfigurationResource and Active keep their defaults.
            if (streamConfiguration == null)
            {
                return resource;
            }

            // Splunk's event collector token and Sumo Logic's endpoint are not copied. Each is
            // reported only as a SensitiveValue with HasValue set, so callers learn that a value
            // exists without receiving it. An unrecognised configuration type throws
            // ArgumentOutOfRangeException naming that type.
            IAuditStreamConfigurationResource configurationResource = streamConfiguration switch
            {
                OpenTelemetryAuditStreamConfiguration openTelemetryConfiguration => new OpenTelemetryAuditStreamConfigurationResource()
                {
                    OpenTelemetryEndpoint = openTelemetryConfiguration.Endpoint,
                    OpenTelemetryProtocol = openTelemetryConfiguration.Protocol,
                    OpenTelemetrySecret = openTelemetryConfiguration.Secret.ToSensitiveValue(),
                    OpenTelemetryHeaders = openTelemetryConfiguration.Headers.ToDictionary(),
                },
                SplunkAuditStreamConfiguration splunkConfiguration => new SplunkAuditStreamConfigurationResource()
                {
                    SplunkEndpoint = splunkConfiguration.SplunkEndpoint,
                    SplunkEventCollectorToken = new SensitiveValue()
                    {
                        HasValue = true
                    }
                },
                SumoLogicAuditStreamConfiguration => new SumoLogicAuditStreamConfigurationResource()
                {
                    SumoLogicEndpoint = new SensitiveValue()
                    {
                        HasValue = true
                    }
                },
                _ => throw new ArgumentOutOfRangeException($"Unknown audit stream configuration {streamConfiguration.GetType()}")
            };

            // Reached only for a recognised stream type, since the default arm throws before this
            // point.
            resource.StreamConfigurationResource = configurationResource;
            resource.Description = source.Description;
            resource.Active = source.Active;

            return resource;
        }
    }
}
