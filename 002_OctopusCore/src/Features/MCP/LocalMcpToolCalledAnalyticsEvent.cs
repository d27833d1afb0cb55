/*
 * Behavioural analytics event named "Local MCP Tool Called", credited to the performing user at
 * the given time. It stores the MCP server version, the controller and action names, and the
 * client name and version as event properties.
 */
using System;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.MCP;

public class LocalMcpToolCalledAnalyticsEvent : UserBehaviouralAnalyticsEvent
{
    public LocalMcpToolCalledAnalyticsEvent(UserId performedBy, string mcpVersion, string controllerName, string actionName, string clientName, string clientVersion, DateTimeOffset time) : base("Local MCP Tool Called", performedBy, time)
    {
        SetEventProperty("MCP Server Version", mcpVersion);
        SetEventProperty("Controller Name", controllerName);
        SetEventProperty("Action Name", actionName);
        SetEventProperty("Client Name", clientName);
        SetEventProperty("Client Version", clientVersion);
    }
}
