/*
 * Provides lookups over a process's V1 steps: a display number for an action, the action-scoped
 * special variable names, and an ordering of steps that merges in process template usages. Action
 * numbers are one-based. A step with a single action is numbered by the step alone; otherwise the
 * number is step.action. Variable names are yielded lazily per action and deduplicated
 * case-insensitively within each action. The ordering follows the supplied slug list and prefers a
 * real step over a template usage with the same slug.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.CoreUtilities.Extensions;
using Octopus.Variables.Special;

namespace Octopus.Core.Model.Projects
{
    public static partial class IProcessExtensionMethods
    {
        public static string GetActionNumber(this IProcess process, DeploymentAction action)
        {
            var steps = process.GetV1Steps();
            for (var i = 0; i < steps.Count; i++)
            {
                var step = steps[i];
                // For example, the second action of the third step gives "3.2", and a lone action
                // in the third step gives "3". The n0 format adds group separators for large
                // numbers.
                if (step.Actions.Count == 1)
                {
                    if (step.Actions[0].Id == action.Id)
                        return $"{i + 1:n0}";
                }
                else
                {
                    for (var j = 0; j < step.Actions.Count; j++)
                    {
                        if (step.Actions[j].Id == action.Id)
                            return $"{i + 1:n0}.{j + 1:n0}";
                    }
                }
            }

            throw new KeyNotFoundException("No action with ID " + action.Id + " could be found.");
        }

        public static IEnumerable<string> GetVariableNames(this IProcess process, List<string> specialVariables)
        {
            //Filter special vars earlier to avoid needlessly checking for irrelevant ones e.g. package vars or package output vars
            var variablesForAction = specialVariables.Where(special => SpecialVariables.IsActionVariable(special) || SpecialVariables.IsActionOutputVariable(special)).ToArray();

            foreach (var step in process.GetV1Steps())
            {
                foreach (var action in step.Actions)
                {
                    // This takes the keys from the action and its step, plus the pre-filtered
                    // special variables for this action type, and keeps only action or output
                    // variables. The hash set drops case-only duplicates before each name is
                    // indexed by the action name.
                    var propertyNames =
                        action.Properties.Concat(step.Properties).Select(p => p.Key).Concat(variablesForAction.Where(p2 => SpecialVariables.AppliesToActionType(action.ActionType, p2))).Where(p => SpecialVariables.IsActionVariable(p) || SpecialVariables.IsActionOutputVariable(p)).ToHashSet(StringComparer.OrdinalIgnoreCase);


                    foreach (var propertyName in propertyNames)
                    {
                        yield return SpecialVariables.IndexActionVariableByKey(propertyName, action.Name);
                    }
                }
            }
        }

        public static IReadOnlyList<DeploymentStep> MapProcessTemplateUsagesToSteps(this IProcess process, IReadOnlyList<string> processOrder)
        {
            var result = new List<DeploymentStep>();
            // Slugs that match neither a step nor a template usage are dropped from the result.
            foreach (var slug in processOrder)
            {
                var deploymentStep = process.Steps.FirstOrDefault(s => s.Slug == slug);
                if (deploymentStep != null)
                {
                    result.Add(deploymentStep);
                    continue;
                }

                var processTemplateUsage = process.ProcessTemplateUsages.FirstOrDefault(r => r.Slug == slug);
                if (processTemplateUsage != null)
                {
                    var step = ProcessStepMapper.MapProcessTemplateUsageToDeploymentStep(processTemplateUsage);
                    result.Add(step);
                }
            }

            return result;
        }
    }
}
