/*
 * Carries the details of one MCP tool call as an event: the user who made it, the server version,
 * the controller and action invoked, and the client name and version. All six values are set once
 * in the constructor, exposed read-only and marked Required.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.MCP.MessageContracts;

[MessageContract]
public class LocalMcpToolCalledEvent : IEvent
{
    public LocalMcpToolCalledEvent(UserId performedBy, string mcpServerVersion, string controllerName, string actionName, string clientName, string clientVersion)
    {
        this.PerformedBy = performedBy;
        this.McpServerVersion = mcpServerVersion;
        this.ControllerName = controllerName;
        this.ActionName = actionName;
        this.ClientName = clientName;
        this.ClientVersion = clientVersion;
    }

    protected LocalMcpToolCalledEvent()
    {
        // This is to enable serialization, do not delete
    }

    [Required] public UserId PerformedBy { get; }
    [Required] public string McpServerVersion { get; }
    [Required] public string ControllerName { get; }
    [Required] public string ActionName { get; }
    [Required] public string ClientName { get; }
    [Required] public string ClientVersion { get; }
}
