/*
 * Builds the list of Argo CD application sources that an earlier action updated, plus a
 * verification timeout, for the verify-healthy executions that derive from this class.
 * GetVariables evaluates the action's variables and reads the clock, then hands them to
 * MapToArgoCDApplicationSyncInterruptionVariablesDto. That method reads the action's Argo CD
 * custom properties and pairs each application with its gateway's name. It then expands each
 * application into one DTO per source that has a recorded commit SHA. Subclasses call LogOnStart
 * and GetVariables from their own start logic.
 */
using System.Linq;
using Octopus.Core.Features.Kubernetes.ArgoCD.Executions;
using Octopus.Core.MessageContracts.ServiceBus.ArgoCD;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using Octopus.Variables.Special;
using Octostache;

namespace CalvaDor.ExecutionsV2.Model.Executions.ArgoCD;

public abstract class BaseVerifyArgoCDApplicationHealthyActionHandlerExecution : ServerActionHandlerExecution
{
    protected BaseVerifyArgoCDApplicationHealthyActionHandlerExecution(Guid id)
    {
        Id = id;
    }

    protected void LogOnStart(DispatcherExecutionProps props)
    {
        props.TaskLogForActionAndTarget.Info("Pausing the deployment while waiting for Argo CD applications to become healthy");
    }

    protected ArgoCDApplicationSyncInterruptionVariablesDto GetVariables(DispatcherExecutionProps props)
    {
        var evaluatedVariables = props.EvaluateVariables();
        var now = props.Clock.GetCurrentInstant().ToDateTimeOffset();
        var actionCommand = props.ActionCommand;

        return MapToArgoCDApplicationSyncInterruptionVariablesDto(actionCommand, evaluatedVariables, now);
    }

    public static ArgoCDApplicationSyncInterruptionVariablesDto MapToArgoCDApplicationSyncInterruptionVariablesDto(ActionCommand actionCommand, VariableDictionary variables, DateTimeOffset now)
    {
        // The cast throws InvalidCastException if the action's custom properties are not Argo CD
        // ones.
        var customProperties = (ArgoCDActionCustomProperties)actionCommand.CustomProperties;
        var actionName = actionCommand.Action.TriggeringActionName;

        // First throws InvalidOperationException when no gateway in customProperties has the
        // application's gateway id, so every application must reference a listed gateway.
        var applicationSources = customProperties.Applications
            .Select(a => new ApplicationData(a.Id,
                a.Name,
                a.ArgoCDGatewayId.Value,
                customProperties.Gateways.First(g => g.Id == a.ArgoCDGatewayId.Value).Name,
                a.SourceCount))
            .SelectMany(a => GetApplicationSourcesDto(a, variables, actionName))
            .ToList();

        // The timeout key is the step verification Timeout variable, indexed by the triggering
        // action's name, so each action can carry its own value.
        var timeoutSeconds = variables.GetInt32(
            SpecialVariables.IndexActionVariableByKey(SpecialVariables.Action.ArgoCD.StepVerification.Timeout, actionName));

        return new ArgoCDApplicationSyncInterruptionVariablesDto(applicationSources, timeoutSeconds);
    }

    // Each application may have multiple sources (i.e. SourceCount > 1)
    // However, when the Action Handler updates an Application, Octopus will only update a subset of the sources
    // Therefore, to minimise checks on the number of sources before and after syncs, we only record sources that were updated by Octopus
    static IEnumerable<ArgoCDApplicationSyncInterruptionApplicationSourceDto> GetApplicationSourcesDto(ApplicationData application, VariableDictionary variables, string actionTriggeringActionName)
    {
        var sources = new List<ArgoCDApplicationSyncInterruptionApplicationSourceDto>();
        // Sources are tried by index from 0 to NumberOfSources - 1. For example, with SourceCount
        // 3 and a CommitSha output only for Source[1], one DTO with index 1 is returned.
        for (var index = 0; index < application.NumberOfSources; index++)
        {
            var hashVariableName = SpecialVariables.GetIndexedActionOutputVariable(actionTriggeringActionName, $"ArgoCD.Gateway[{application.ArgoCDGatewayName}].Application[{application.Name}].Source[{index}].CommitSha");
            // FirstOrDefault yields null when the output variable has no value, which marks the
            // source as not updated by this action, so it is skipped.
            var expectedHash = variables.GetStrings(hashVariableName).FirstOrDefault();
            if (expectedHash != null)
            {
                sources.Add(new ArgoCDApplicationSyncInterruptionApplicationSourceDto(application.ArgoCDGatewayId, application.Id, index, expectedHash));
            }
        }

        return sources;
    }

    /// <summary>
    /// Carries the gateway id and name together, so the per-source loop can build variable names
    /// and DTOs without searching the gateways again.
    /// </summary>
    private record ApplicationData(string Id, string Name, string ArgoCDGatewayId, string ArgoCDGatewayName, int NumberOfSources);
}
