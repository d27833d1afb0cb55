/*
 * Prepares a variable set resource for a caller. It fills in the available scope values when they
 * are missing, then strips variables the current query executor's access checker does not allow to
 * be viewed. While the model is not frozen, it also marks each remaining variable as editable or
 * not. Rectify runs scope filling before permission filtering, and RectifyFromTuples only unpacks
 * a resource/model pair into Rectify.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Features.Spaces;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Model.Variables;
using Octopus.Core.Security.Permissions;
using Octopus.Core.Spaces;
using Octopus.Variables;

namespace Octopus.Core.Features.Variables;

public class VariableRectifier : IVariableRectifier
{
    readonly IVariableScopesProvider variableScopesProvider;
    readonly IOctopusQueryExecutor queryExecutor;
    /// <summary>
    /// Lazy, so the space partition is resolved only when the first RestrictableVariable is built
    /// during access checks.
    /// </summary>
    readonly Lazy<ISpecificSpacePartition> spacePartition;

    public VariableRectifier(IVariableScopesProvider variableScopesProvider, IOctopusQueryExecutor queryExecutor, Lazy<ISpecificSpacePartition> spacePartition)
    {
        this.variableScopesProvider = variableScopesProvider;
        this.queryExecutor = queryExecutor;
        this.spacePartition = spacePartition;
    }

    public async Task Rectify(VariableSetResource resource, VariableSet model, CancellationToken cancellationToken)
    {
        await ApplyScopeValues(resource, model, cancellationToken);
        RemoveInaccessibleValues(resource, model);
    }

    public async Task RectifyFromTuples((VariableSetResource, VariableSet) variables, CancellationToken cancellationToken)
    {
        var (resource, model) = variables;
        await Rectify(resource, model, cancellationToken);
    }

    async Task ApplyScopeValues(VariableSetResource resource, VariableSet model, CancellationToken cancellationToken)
    {
        // Scope values already present on the resource are kept; they are only looked up from the
        // model when null.
        if (resource.ScopeValues == null)
        {
            resource.ScopeValues = await variableScopesProvider.GetAvailableScopeValues(model, queryExecutor, cancellationToken);
        }
    }

    void RemoveInaccessibleValues(VariableSetResource resource, VariableSet model)
    {
        var variableAccessChecker = queryExecutor.GetAccessChecker<RestrictableVariable>();

        var viewableVariableIds = model.Variables
                                       .Where(v => variableAccessChecker.CanView(new RestrictableVariable(v, model.OwnerId, spacePartition.Value)).IsAllowed)
                                       .Select(v => v.Id)
                                       .ToHashSet();

        // A variable counts as editable only if it is also viewable and the update check allows
        // it.
        var editableVariableIds = model.Variables
                                       .Where(v => viewableVariableIds.Contains(v.Id) && variableAccessChecker.CanUpdate(new RestrictableVariable(v, model.OwnerId, spacePartition.Value)).IsAllowed)
                                       .Select(v => v.Id)
                                       .ToHashSet();

        // Filtering is applied to the resource only; the model's variables are left unchanged.
        resource.Variables.RemoveWhere(vr => !viewableVariableIds.Contains(vr.Id));

        // For a frozen model, IsEditable is left as it already was on each resource variable.
        if (!model.IsFrozen)
        {
            foreach (var variable in resource.Variables)
            {
                variable.IsEditable = editableVariableIds.Contains(variable.Id);
            }
        }
    }
}
