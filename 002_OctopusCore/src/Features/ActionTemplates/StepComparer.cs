/*
 * Orders action template search results by the position of their type in
 * ActionTypeOrder.CustomActionTypeOrder. Any type not in that list sorts after all listed types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Resources;

namespace Octopus.Core.Features.ActionTemplates;

public class StepComparer : IComparer<ActionTemplateSearchResource>
{
    public int Compare(ActionTemplateSearchResource? x, ActionTemplateSearchResource? y)
    {
        // Both arguments are taken as non-null, so a null one fails when OrderFor reads its Type.
        return OrderFor(x!).CompareTo(OrderFor(y!));
    }

    int OrderFor(ActionTemplateSearchResource actionTemplate)
    {
        // For example, a type in third place ranks 2 and an unlisted type ranks Int32.MaxValue, so
        // two unlisted types compare equal.
        return ActionTypeOrder.CustomActionTypeOrder.Contains(actionTemplate.Type)
            ? ActionTypeOrder.CustomActionTypeOrder.IndexOf(actionTemplate.Type)
            : Int32.MaxValue;
    }
}
