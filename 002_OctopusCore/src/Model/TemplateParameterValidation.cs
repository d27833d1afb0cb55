/*
 * Decides whether a template parameter needs a value, and whether a supplied set of parameter
 * values leaves it unfilled. RequiresValue applies the context flags, and HasNoValue checks
 * defaults first and then searches the value collections by parameter name. IsWorkerPoolsAvailable
 * supplies the worker-pool flag for the context by querying the worker and worker-pool stores.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Extensions;
using Octopus.Core.Model.Machines.Workers;
using Octopus.Core.Model.ProcessTemplates;
using Octopus.Core.Model.ProjectTemplates;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.WorkerPools;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.WorkerPools;

namespace Octopus.Core.Model;

/// <summary>
/// Inputs for RequiresValue: whether any worker pool can be chosen, and whether the target may run
/// without a tenant.
/// </summary>
public record TemplateParameterValidationContext(bool IsWorkerPoolAvailable, bool CanBeUntenanted);

public static class TemplateParameterValidation
{
    /// <summary>
    /// Worker-pool parameters are never required when no pool is available, and tenant-tag
    /// parameters are never required when untenanted use is allowed; otherwise the result is the
    /// inverse of isOptional.
    /// </summary>
    public static bool RequiresValue(ITemplateParameter parameter,
        TemplateParameterValidationContext context, bool isOptional = false)
    {
        if (parameter.IsWorkerPool() && context.IsWorkerPoolAvailable == false)
        {
            return false;
        }

        if (parameter.IsTenantTags() && context.CanBeUntenanted)
        {
            return false;
        }

        return isOptional == false;
    }

    /// <summary>
    /// Returns false whenever the parameter carries its own default. A null values object means the
    /// parameter is missing. Name matching uses ordinal, case-sensitive string equality.
    /// </summary>
    public static bool HasNoValue(ITemplateParameter parameter, IHaveParameterValues parameterValues, bool arePackageParametersReferencingOtherParameters = false)
    {
        if (HasDefaultValue(parameter)) return false;

        if (parameterValues == null) return true;

        if (parameter.IsPackage())
        {
            // Package parameters normally need a package ID. When they reference other parameters,
            // they are instead checked as plain string values.
            if (!arePackageParametersReferencingOtherParameters)
            {
                return IsPackageParameterMissing(parameterValues, parameter);
            }
            return IsStringParameterMissing(parameterValues, parameter);
        }

        return IsNonPackageParameterMissing(parameterValues, parameter);
    }

    /// <summary>
    /// Only ProjectTemplateParameter and ProcessTemplateParameter can supply a default here; any
    /// other parameter type counts as having none.
    /// </summary>
    static bool HasDefaultValue(ITemplateParameter parameter)
    {
        var tp = parameter as ProjectTemplateParameter;
        var tpHasValue = tp?.HasValue == true;

        var pt = parameter as ProcessTemplateParameter;
        var ptHasValue = pt?.HasValue == true;

        return tpHasValue || ptHasValue;
    }

    static bool IsPackageParameterMissing(IHaveParameterValues parameterValues, ITemplateParameter parameter)
    {
        // A match with a blank PackageId counts as missing, the same as no match at all.
        var match = parameterValues.PackageParameterValues.FirstOrDefault(p => p.Name == parameter.Name);
        return match == null || string.IsNullOrWhiteSpace(match.PackageId);
    }

    static bool IsStringParameterMissing(IHaveParameterValues parameterValues, ITemplateParameter parameter)
    {
        var match = parameterValues.ParameterValues.FirstOrDefault(p => p.Name == parameter.Name);
        return match == null || string.IsNullOrWhiteSpace(match.Value);
    }

    static bool IsNonPackageParameterMissing(IHaveParameterValues parameterValues, ITemplateParameter parameter)
    {
        // Checks only that the name appears in one of the three collections; a value that is
        // present but blank still counts as supplied.
        var existingNames = parameterValues.ParameterValues.Select(p => p.Name)
            .Concat(parameterValues.ProjectParameterValues.Select(p => p.Name))
            .Concat(parameterValues.SensitiveParameterValues.Select(p => p.Name));

        // A parameter with a blank name is never reported as missing.
        return !string.IsNullOrWhiteSpace(parameter.Name) && existingNames.All(name => name != parameter.Name);
    }

    public static async Task<bool> IsWorkerPoolsAvailable(IReadOnlyDocumentStore<Worker, string> workerDocumentStore,
        IReadOnlyDocumentStore<WorkerPool, string> workerPoolDocumentStore, CancellationToken cancellationToken)
    {
        // Pools are available if any worker exists or any pool is dynamic. The dynamic-pool query
        // runs only when there are no workers. Both queries go through AsUserWithAllPermissions.
        var hasWorkers = await workerDocumentStore.AsUserWithAllPermissions().Query()
            .AnyAsync(cancellationToken) || workerPoolDocumentStore.AsUserWithAllPermissions().Query()
            .Any(p => p.WorkerPoolType == WorkerPoolType.DynamicWorkerPool);

        // With no workers and no dynamic pool, more than one pool still counts as available: one
        // static pool gives false, and two give true.
        if (!hasWorkers)
        {
            hasWorkers = await workerPoolDocumentStore.AsUserWithAllPermissions().Query()
                .CountAsync(cancellationToken) > 1;
        }

        return hasWorkers;
    }
}
