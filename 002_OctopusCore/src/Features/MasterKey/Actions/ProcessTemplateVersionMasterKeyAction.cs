/*
 * Limits master-key processing to process template versions whose template holds sensitive data.
 * ShouldHandle checks four places: step properties, action properties, step-package actions with
 * sensitive inputs in their schema, and parameter values. The step-package check resolves input
 * schemas through the injected query.
 */
using System.Linq;
using Octopus.Core.Features.ProcessTemplates.MessageContracts;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.ProcessTemplates;
using Octopus.Core.StepPackages;
using Serilog;

namespace Octopus.Core.Features.MasterKey.Actions;

public class ProcessTemplateVersionMasterKeyAction : AbstractMasterKeyAction<ProcessTemplateVersion, ProcessTemplateVersionId>
{
    private readonly IStepPackageInputSchemaQuery stepPackageInputSchemaQuery;

    public ProcessTemplateVersionMasterKeyAction(
        IMasterKeyTransactionProvider transactionProvider,
        IRawEventStore eventStore,
        IStepPackageInputSchemaQuery stepPackageInputSchemaQuery,
        ILogger logger) : base(transactionProvider, eventStore, logger)
    {
        this.stepPackageInputSchemaQuery = stepPackageInputSchemaQuery;
    }

    protected override bool ShouldHandle(ProcessTemplateVersion version)
    {
        // A null step or action property value counts as not sensitive, through `?.` and `??
        // false`. The parameter-value condition has no such guard. Because `||` short-circuits,
        // the step-package schema lookup runs only when no step or action property is sensitive.
        return version.ProcessTemplate.Steps.SelectMany(s => s.Properties).Any(p => p.Value?.IsSensitive ?? false) ||
               version.ProcessTemplate.Steps.SelectMany(s => s.Actions).SelectMany(a => a.Properties).Any(p => p.Value?.IsSensitive ?? false) ||
               version.ProcessTemplate.Steps.SelectMany(s => s.Actions).Any(a => a.IsFromStepPackageAndContainsSensitiveInputs(stepPackageInputSchemaQuery)) ||
               version.ProcessTemplate.Parameters.SelectMany(p => p.Values).Any(p => p.Value.IsSensitive);
    }
}
