/*
 * Keeps an action command and its target manifest alongside the service message converter
 * provider. It builds a task execution context from the command and the manifest's variables
 * whenever that context is asked for.
 */
using CalvaDor.Orchestration.ServerTasks;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch.ServiceMessageHandlers;
using Octopus.Core.Orchestration;

namespace CalvaDor.ExecutionsV2.Model.ExecutionProps;

public class ServiceMessageProps
{
    readonly ActionCommand actionCommand;
    readonly TargetManifest targetManifest;

    public ServiceMessageProps(
        ServiceMessageConverterProvider serviceMessageConverterProvider,
        ActionCommand actionCommand,
        TargetManifest targetManifest)
    {
        this.actionCommand = actionCommand;
        this.targetManifest = targetManifest;
        ServiceMessageConverterProvider = serviceMessageConverterProvider;
    }

    public ServiceMessageConverterProvider ServiceMessageConverterProvider { get; }

    /// <summary>
    /// Not cached: every read calls ToTaskExecutionContext again with the manifest's current
    /// VariableCollection, so repeated reads repeat that conversion.
    /// </summary>
    public ITaskExecutionContext TaskExecutionContext => actionCommand.ToTaskExecutionContext(targetManifest.VariableCollection);
}
