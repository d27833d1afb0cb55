/*
 * Handles the command that asks the recovery agent to diagnose a failed deployment task. Handle
 * first checks that the current user is registered with the AI proxy, unless a direct deployment
 * name is configured. If that check returns false, it throws an access exception. Otherwise it
 * passes the space id, task id, user id and retry flag to RecoveryAgentSelector and wraps the
 * result of DiagnoseDeploymentFailure in the response.
 */
using Octopus.Core.Features.AI;
using Octopus.Core.Features.ServerTasks.Bff.MessageContracts;
using Octopus.Core.Model.Users;
using Octopus.Core.Security.Permissions;
using CalvaDor.Extensibility.HostServices.AI;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Users;
using Serilog;

namespace CalvaDor.AI;

public class DiagnoseDeploymentFailureBffCommandHandler : IHandleCommand<DiagnoseDeploymentFailureBffCommand, DiagnoseDeploymentFailureBffResponse>
{
    RecoveryAgentSelector recoveryAgentSelector;
    IOctopusPrincipalInternal userPrincipal;
    private readonly IAIProxyRegistration aiProxyRegistration;
    private readonly IAIProxyConfiguration aiProxyConfiguration;
    private readonly ILogger logger;

    public DiagnoseDeploymentFailureBffCommandHandler(
        RecoveryAgentSelector recoveryAgentSelector, 
        IOctopusPrincipalInternal userPrincipal,
        IAIProxyRegistration aiProxyRegistration,
        IAIProxyConfiguration aiProxyConfiguration,
        ILogger logger)
    {
        this.recoveryAgentSelector = recoveryAgentSelector;
        this.userPrincipal = userPrincipal;
        this.aiProxyRegistration = aiProxyRegistration;
        this.aiProxyConfiguration = aiProxyConfiguration;
        this.logger = logger;
    }

    public async Task<DiagnoseDeploymentFailureBffResponse> Handle(DiagnoseDeploymentFailureBffCommand command, CancellationToken cancellationToken)
    {
        // Ensure the user is registered with the AI Proxy Service before proceeding.
        // This performs a lightweight per-user check and registers if needed.
        // Skip this check for direct deployments — the proxy is remote and registration would be meaningless.
        if (aiProxyConfiguration.GetDirectDeploymentName() == null && !await aiProxyRegistration.EnsureRegistered(cancellationToken))
        {
            logger.Warning("AIProxy registration check failed for user {UserId}", userPrincipal.Id);
            throw new UserDoesNotHaveAccessException("AI Proxy service is not available. Please contact your administrator.");
        }
        
        // The principal's id is converted to a UserId, the type the selector takes.
        var userId = userPrincipal.Id.ToUserId();
        
        return new DiagnoseDeploymentFailureBffResponse(
            recoveryAgentSelector.DiagnoseDeploymentFailure(command.SpaceId, command.Id, userId
                , command.Retry ?? false
                , cancellationToken));
    }
}
