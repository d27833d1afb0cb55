/*
 * Evaluates a variable expression for a request. It builds an evaluation context from the
 * request's project, Git ref and optional runbook, environment, channel, tenant, machine and
 * action, keeps only the non-sensitive variables that match that scope, and evaluates the
 * expression against them.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Variables.Bff.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using Octopus.Variables;

namespace CalvaDor.Web.Handlers.Variables.Bff;

public class EvaluateVariableExpressionBffRequestHandler : IHandleRequest<EvaluateVariableExpressionBffRequest, EvaluateVariableExpressionBffResponse>
{
    private readonly VariableEvaluationService variableEvaluationService;

    public EvaluateVariableExpressionBffRequestHandler(
        VariableEvaluationService variableEvaluationService)
    {
        this.variableEvaluationService = variableEvaluationService;
    }

    public async Task<EvaluateVariableExpressionBffResponse> Handle(EvaluateVariableExpressionBffRequest request, CancellationToken cancellationToken)
    {
        // No role is passed, so the role scope comes from the machine's roles when a machine is
        // given.
        var variableEvaluationContext = await variableEvaluationService.BuildVariableEvaluationContext(
            request.ProjectId.Value,
            request.GitRef,
            request.Runbook?.Value,
            request.Environment?.Value,
            request.Channel?.Value,
            request.Tenant?.Value,
            request.Machine?.Value,
            request.Action,
            null,
            cancellationToken);

        // Narrows all candidate variables to those that fit the context's scope, using the
        // service's tag tester. It then drops sensitive ones so the expression cannot resolve to
        // their values.
        var variableCollection = new VariableCollection(variableEvaluationContext.AllPossibleVariables.Select(variableEvaluationContext.Scope, variableEvaluationService.TagTesterFactory)
            .Where(v => !v.IsSensitive).ToList());

        var resultVariables = variableCollection.ToDictionary(variableEvaluationContext.Scope, variableEvaluationService.TagTesterFactory);
        var evaluateResult = resultVariables.Evaluate(request.Expression, out var evalError, false);

        var hasError = string.IsNullOrEmpty(evalError);
        return new EvaluateVariableExpressionBffResponse(evaluateResult, hasError, evalError);
    }
}
