/*
 * Ranks deployment action definitions for sorting. Action types named in
 * ActionTypeOrder.CustomActionTypeOrder come first, in that list's order, and the remaining types
 * follow alphabetically by ActionType. Definition types not supplied to the constructor sort after
 * all of them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Orchestration;

namespace Octopus.Core.Features.ActionTemplates;

public class BuiltinStepComparer : IComparer<IDeploymentActionDefinition>
{
    readonly ConcurrentDictionary<Type, int> order;

    public BuiltinStepComparer(IEnumerable<IDeploymentActionDefinition> builtinTemplateDefinitions)
    {
        var preserveOrder = new HashSet<string>(ActionTypeOrder.CustomActionTypeOrder);

        // Each definition gets a dense rank from its sorted position. With a custom order of [A,
        // B] and unlisted types D and C, the ranks are A=0, B=1, C=2, D=3. Unlisted types all
        // share the index Count + 1, so ThenBy decides their relative order. ToDictionary throws
        // if two definitions share a runtime type.
        this.order = new ConcurrentDictionary<Type, int>(builtinTemplateDefinitions.Select(obj => (DefinitionItem: obj,
                OrderIndex: preserveOrder.Contains(obj.ActionType) ? ActionTypeOrder.CustomActionTypeOrder.IndexOf(obj.ActionType) : preserveOrder.Count + 1))
            .OrderBy(defData => defData.OrderIndex).ThenBy(defData => defData.DefinitionItem.ActionType)
            .Select((defData, i) => (Template: defData, Index: i))
            .ToDictionary(x => x.Template.DefinitionItem.GetType(), x => x.Index));
    }

    public int Compare(IDeploymentActionDefinition? x, IDeploymentActionDefinition? y)
    {
        return OrderFor(x).CompareTo(OrderFor(y));
    }

    int OrderFor(IDeploymentActionDefinition? definition)
    {
        // Lookup is by runtime type, so two definitions with equal ActionType strings but
        // different classes get separate ranks.
        if (order.TryGetValue(definition.GetType(), out var preferredOrder))
        {
            return preferredOrder;
        }

        return order.Keys.Count + 1; // Always order the unknown last
    }
}
