/*
 * Finds the definition that handles a planned deployment action. It searches the injected
 * definitions first, then the step package handler registry's definitions, and falls back to a new
 * ObsoleteActionDefinition when neither source has a match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.Core.Orchestration;
using Octopus.Core.StepPackages;

namespace CalvaDor.Orchestration.ServerTasks.Deploy;

public class DeploymentActionRegistry : IDeploymentActionRegistry
{
    readonly IEnumerable<IDeploymentActionDefinition> stepDefinitions;
    readonly IStepPackageActionHandlerRegistry stepPackageActionHandlerRegistry;

    public DeploymentActionRegistry(IEnumerable<IDeploymentActionDefinition> stepDefinitions,
                                    IStepPackageActionHandlerRegistry stepPackageActionHandlerRegistry)
    {
        this.stepDefinitions = stepDefinitions;
        this.stepPackageActionHandlerRegistry = stepPackageActionHandlerRegistry;
    }

    public IDeploymentActionDefinition GetDefinition(PlannedAction action)
    {
        // Action types compare ordinal and case-insensitively, and a step package adapter must
        // also have exactly the action's version.
        bool Matches(IDeploymentActionDefinition definition)
        {
            if (!action.ActionType.Equals(definition.ActionType, StringComparison.OrdinalIgnoreCase))
                return false;

            if (definition is StepPackageDeploymentActionDefinitionAdapter adapter && action.Version != adapter.Version)
                return false;

            return true;
        }

        // SingleOrDefault throws if more than one definition in a source matches, so each type,
        // and each version for adapters, must be unique within each source.
        return stepDefinitions.SingleOrDefault(Matches) ??
            stepPackageActionHandlerRegistry.DeploymentActionDefinitions.SingleOrDefault(Matches) ??
            new ObsoleteActionDefinition();
    }
}
