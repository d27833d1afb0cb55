/*
 * Master key action for deployment processes. ShouldHandle returns true as soon as it finds a
 * sensitive value, checking four places in order: step properties, action properties, step-package
 * inputs that the package's input schema marks sensitive, and sensitive parameter values on
 * process template usages. The injected schema query is used only for the third check.
 */
using System.Linq.Expressions;
using Octopus.Core.Model;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Projects;
using Octopus.Core.StepPackages;
using Serilog;

namespace Octopus.Core.Features.MasterKey.Actions;

public class DeploymentProcessMasterKeyAction : AbstractMasterKeyAction<DeploymentProcess, DeploymentProcessIdentifier>
{
    /// <summary>
    /// Passed to IsFromStepPackageAndContainsSensitiveInputs so that step-package inputs can be
    /// checked against their package schema.
    /// </summary>
    readonly IStepPackageInputSchemaQuery stepPackageInputSchemaQuery;

    public DeploymentProcessMasterKeyAction(IMasterKeyTransactionProvider transactionProvider,
        IRawEventStore eventStore,
        IStepPackageInputSchemaQuery stepPackageInputSchemaQuery,
        ILogger logger) : base(transactionProvider, eventStore, logger)
    {
        this.stepPackageInputSchemaQuery = stepPackageInputSchemaQuery;
    }

    protected override bool ShouldHandle(DeploymentProcess process)
    {
        // guard clause for existing sensitive values
        if (process.Steps.SelectMany(s => s.Properties).Any(p => p.Value?.IsSensitive ?? false))
            return true;
        
        // Action-level properties are checked separately from step properties. A null value counts
        // as not sensitive.
        if (process.AllActions.SelectMany(a => a.Properties).Any(p => p.Value?.IsSensitive ?? false))
            return true;

        // guard clause for existing, un-encrypted sensitive inputs from step packages
        if (process.AllActions.Any(a => a.IsFromStepPackageAndContainsSensitiveInputs(stepPackageInputSchemaQuery)))
            return true;

        // This is the last check. It returns true if any template usage holds at least one
        // sensitive parameter value; no usages, or only empty collections, give false.
        return process.ProcessTemplateUsages.SelectMany(p => p.SensitiveParameterValues).Any();
    }
}
