/*
 * Message contracts for evaluating a variable expression within a project. The request names the
 * space, project and expression, plus optional scoping by channel, tenant, action, environment,
 * machine, runbook and Git ref. The response reports the evaluated text, a success flag and an
 * optional error message.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.Variables.Bff.MessageContracts
{
    [MessageContract]
    public class EvaluateVariableExpressionBffRequest : IRequest<EvaluateVariableExpressionBffRequest, EvaluateVariableExpressionBffResponse>
    {
        /// <summary>
        /// Only the three required values are set here; optional scopes are assigned through their
        /// setters and stay null when unused.
        /// </summary>
        public EvaluateVariableExpressionBffRequest(SpaceId spaceId, ProjectId projectId, string expression)
        {
            SpaceId = spaceId;
            ProjectId = projectId;
            Expression = expression;
        }

        [Required] public SpaceId SpaceId { get; set; }

        [Required] public ProjectId ProjectId { get; set; }

        [Required] public string Expression { get; set; }

        [Optional] public ChannelId? Channel { get; set; }

        [Optional] public TenantId? Tenant { get; set; }

        [Optional] public string? Action { get; set; }

        [Optional] public DeploymentEnvironmentId? Environment { get; set; }
        
        [Optional] public MachineId? Machine { get; set; }

        [Optional] public RunbookId? Runbook { get; set; }

        [Optional] public GitUnknownRef? GitRef{ get; set; }
    }


    [MessageContract]
    public class EvaluateVariableExpressionBffResponse
    {
        /// <summary>
        /// Leaves every property at its default, so Success is false and both strings are null.
        /// </summary>
        protected EvaluateVariableExpressionBffResponse()
        {
        }

        /// <summary>
        /// Success defaults to true and ErrorMessage to null, so a plain result needs only the
        /// evaluated string. A failure passes false and a message.
        /// </summary>
        public EvaluateVariableExpressionBffResponse(string evaluatedResult, bool success = true, string? errorMessage=null)
        {
            EvaluatedResult = evaluatedResult;
            Success = success;
            ErrorMessage = errorMessage;
        }

        [Required] public bool Success { get; set; }

        [Optional] public string EvaluatedResult { get; set; }

        [Optional] public string ErrorMessage { get; set; }
    }
}
