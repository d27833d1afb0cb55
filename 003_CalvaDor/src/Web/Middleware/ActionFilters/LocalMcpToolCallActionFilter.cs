/*
 * Records a usage event when an authenticated request arrives with the known MCP server User-Agent
 * prefix, then always continues to the action. A source-generated regex pulls the server version,
 * client name and client version from the header. These are combined with the controller and
 * action route values and the user id, then published through the mediator. Any failure while
 * building or publishing the event is logged at Verbose and swallowed, so the request proceeds
 * regardless.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Octopus.Core.Features.MCP.MessageContracts;
using Octopus.Core.Model.Users;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Users;
using Serilog;

namespace CalvaDor.Web.Middleware.ActionFilters;

public partial class LocalMcpToolCallActionFilter :  IAsyncActionFilter
{

    ILogger logger;
    IMediator mediator;
        
    public LocalMcpToolCallActionFilter(ILogger logger, IMediator mediator)
    {
        this.logger = logger;
        this.mediator = mediator;
    }

    public const string KnownUserAgent = "ts-octopusdeploy octopus-mcp-server";
       
    [GeneratedRegex(@"octopus-mcp-server/(?<mcpVersion>[\d\.]+) \(?(?<clientName>[^/]+)/(?<clientVersion>[\d\.]+)\)?")]
    private static partial Regex GetUserAgentRegex();
        
    public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
    {
        try
        {
            var userAgent = context.HttpContext.Request.Headers.UserAgent.ToString();
            // Only the prefix is required here; the versions that follow are parsed separately and
            // may fall back to "unknown".
            if (userAgent.StartsWith(KnownUserAgent))
            {
                if (context.HttpContext.User.Identity?.IsAuthenticated ?? false)
                {
                    // The cast expects the authenticated principal to implement the internal
                    // principal interface; if it does not, the exception lands in the catch below.
                    var user = (IOctopusPrincipalInternal)context.HttpContext.User;
                    var (mcpServerVersion, clientName, clientVersion) = ParseUserAgent(userAgent);
                    var controller = context.RouteData.Values["controller"]?.ToString() ?? "unknown";
                    var action = context.RouteData.Values["action"]?.ToString() ?? "unknown";
                    
                    var evt = new LocalMcpToolCalledEvent(user.Id.ToUserId(), mcpServerVersion, controller, action, clientName, clientVersion);
                    // Publishing is awaited before the action runs, and the request's abort token
                    // is passed along to the mediator.
                    await mediator.Publish(evt, context.HttpContext.RequestAborted);
                }
            }
        }
        catch (Exception ex)
        {
            logger.Verbose(ex, "Failed to log MCP tool call event");
        }
        // next sits outside the try, so exceptions thrown by the action itself still propagate
        // normally.
        await next();
    }
        
    (string mcpServerVersion, string clientName, string clientVersion) ParseUserAgent(string userAgent)
    {
        // Example: "... octopus-mcp-server/1.2.0 (client/0.9.1)" yields "1.2.0", "client" and
        // "0.9.1"; the parentheses around the client part are optional.
        var match = GetUserAgentRegex().Match(userAgent);
        if (match.Success) 
        {
            var mcpServerVersion = match.Groups["mcpVersion"].Value;
            var clientName = match.Groups["clientName"].Value;
            var clientVersion = match.Groups["clientVersion"].Value;
            return (mcpServerVersion, clientName, clientVersion);
        }
        // A header with the right prefix that fails the pattern still produces an event, with all
        // three values set to "unknown".
        return ("unknown","unknown","unknown");
    }
}
