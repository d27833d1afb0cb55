/*
 * Holds the names of seven action special variables treated as execution-only and tests a property
 * name against them.
 */
using System.Collections.Generic;
using Octopus.Variables.Special;

namespace Octopus.Core.Features.ActionTemplates
{
    public static class ActionTemplatePropertyHelpers
    {
        public static readonly List<string> ExecutionOnlyTimeProperties = new()
        {
            SpecialVariables.Action.AutoRetry.MaximumCount,
            SpecialVariables.Action.AutoRetry.MinimumBackoff,
            SpecialVariables.Action.ExecutionTimeout.Minutes,
            SpecialVariables.Action.ConditionVariableExpression,
            SpecialVariables.Action.MaxParallelism,
            SpecialVariables.Action.RunOnServer,
            SpecialVariables.Action.TargetRoles
        };

        public static bool IsExecutionOnlyTimeProperty(string propertyName)
        {
            // List lookup is a linear, case-sensitive ordinal comparison, so a name differing only
            // by case returns false.
            return ExecutionOnlyTimeProperties.Contains(propertyName);
        }
    }
}
