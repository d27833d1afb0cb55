/*
 * Looks up the step injector for an action type; the nullable return means callers must handle no
 * match.
 */
namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionInjection;

public interface IStepInjectorRegistry
{
    IStepInjector? Get(string actionType);
}
