/*
 * Looks up the registered step injector whose ActionType equals the given action type and returns
 * null when none matches; SingleOrDefault throws if two injectors share one.
 */
using System.Collections.Generic;
using System.Linq;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionInjection;

public class StepInjectorRegistry : IStepInjectorRegistry
{
    IEnumerable<IStepInjector> injectors;

    public StepInjectorRegistry(IEnumerable<IStepInjector> injectors)
    {
        this.injectors = injectors;
    }

    public IStepInjector Get(string actionType) => injectors.SingleOrDefault(l => l.ActionType == actionType);
}
