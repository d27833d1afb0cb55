/*
 * Resolves a value by repeatedly treating it as either an Octostache template or a variable name,
 * following a chain through the step variables until a pass yields null. Each result is recorded,
 * so a value that comes back again raises a loop error. If MaxDepth (10) passes all produce new
 * values, a depth error is raised instead.
 */
using System;
using System.Collections.Generic;
using Octopus.Core.Model.Exceptions;
using Octostache;
using Octostache.Templates;

namespace CalvaDor.Orchestration.ServerTasks.Deploy
{
    public static class TemplateVariableResolver
    {
        public const int MaxDepth = 10;

        public static string ResolveVariable(VariableDictionary stepVariables, string resourceIdOrExpression)
        {
            var variableSeen = new HashSet<string>();
            int iterations = 0;

            var resolvedValue = resourceIdOrExpression;
            // Example: "A" looks up to "#{B}", which evaluates to "x"; looking up "x" yields null,
            // so "x" is returned on the third pass.
            while (iterations++ < MaxDepth)
            {
                var evaluatedValue = EvaluateVariable(stepVariables, resolvedValue);

                if (evaluatedValue == null)
                {
                    return resolvedValue;
                }

                resolvedValue = evaluatedValue;

                // The starting value is never added to the set, so a chain that returns to it is
                // caught one pass later.
                if (!variableSeen.Add(resolvedValue))
                {
                    throw new DomainException("Attempted to resolve a variable that results in a self referencing loop");
                }
            }

            throw new DomainException($"Attempted to resolve a variable more than {MaxDepth} times which is not supported");
        }

        static string EvaluateVariable(VariableDictionary stepVariables, string resourceIdOrExpression)
        {
            if (resourceIdOrExpression == null)
            {
                return null;
            }

            if (resourceIdOrExpression.Contains("#{"))
            {
                try
                {
                    var evaluatedValue = stepVariables.Evaluate(resourceIdOrExpression, out var error);
                    if (error != null)
                    {
                        return null;
                    }

                    return evaluatedValue;
                }
                catch (RecursiveDefinitionException)
                {
                    // Returning the input unchanged makes the caller see the same value twice and
                    // throw its self-referencing loop error.
                    return resourceIdOrExpression;
                }
            }

            return stepVariables.Get(resourceIdOrExpression);
        }
    }
}
