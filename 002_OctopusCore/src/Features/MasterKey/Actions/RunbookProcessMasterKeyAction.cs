/*
 * Selects runbook processes that contain sensitive data for master-key processing. Step properties
 * are checked directly, while action checks use AllActions and step-package input schemas come
 * from the injected query.
 */
using System.Linq;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Projects;
using Octopus.Core.StepPackages;
using Serilog;

namespace Octopus.Core.Features.MasterKey.Actions;

public class RunbookProcessMasterKeyAction : AbstractMasterKeyAction<RunbookProcess, RunbookProcessIdentifier>
{
    private readonly IStepPackageInputSchemaQuery stepPackageInputSchemaQuery;

    public RunbookProcessMasterKeyAction(IMasterKeyTransactionProvider transactionProvider,
        IRawEventStore eventStore,
        IStepPackageInputSchemaQuery stepPackageInputSchemaQuery,
        ILogger logger) : base(transactionProvider, eventStore, logger)
    {
        this.stepPackageInputSchemaQuery = stepPackageInputSchemaQuery;
    }

    protected override bool ShouldHandle(RunbookProcess process)
    {
        // Null property values count as not sensitive. The step-package lookup runs only when no
        // plain property is sensitive, and a process qualifies through any template usage with at
        // least one sensitive parameter value.
        return process.Steps.SelectMany(s => s.Properties).Any(p => p.Value?.IsSensitive ?? false) ||
               process.AllActions.SelectMany(a => a.Properties).Any(p => p.Value?.IsSensitive ?? false) ||
               process.AllActions.Any(a => a.IsFromStepPackageAndContainsSensitiveInputs(stepPackageInputSchemaQuery)) ||
               process.ProcessTemplateUsages.SelectMany(p => p.SensitiveParameterValues).Any();
    }
}
