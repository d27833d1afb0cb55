/*
 * Selects project template versions that hold sensitive data for master-key processing. It runs
 * the same step, action and step-package checks as process template versions, plus checks on
 * template variables and process template usages. Step-package actions are tested against input
 * schemas fetched through the injected query.
 */
using System.Linq;
using Octopus.Core.Features.ProjectTemplates.MessageContracts;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.ProjectTemplates.Snapshot;
using Octopus.Core.StepPackages;
using Serilog;

namespace Octopus.Core.Features.MasterKey.Actions;

public class ProjectTemplateVersionMasterKeyAction : AbstractMasterKeyAction<ProjectTemplateVersion, ProjectTemplateVersionId>
{
    private readonly IStepPackageInputSchemaQuery stepPackageInputSchemaQuery;

    public ProjectTemplateVersionMasterKeyAction(
        IMasterKeyTransactionProvider transactionProvider,
        IRawEventStore eventStore,
        IStepPackageInputSchemaQuery stepPackageInputSchemaQuery,
        ILogger logger) : base(transactionProvider, eventStore, logger)
    {
        this.stepPackageInputSchemaQuery = stepPackageInputSchemaQuery;
    }

    protected override bool ShouldHandle(ProjectTemplateVersion template)
    {
        // Null property values count as not sensitive, and the first true condition ends the
        // check. The last condition is met by any usage that has even one sensitive parameter
        // value; the values themselves are not inspected.
        return
            template.ProjectTemplate.Steps.SelectMany(s => s.Properties).Any(p => p.Value?.IsSensitive ?? false) ||
            template.ProjectTemplate.Steps.SelectMany(s => s.Actions).SelectMany(a => a.Properties).Any(p => p.Value?.IsSensitive ?? false) ||
            template.ProjectTemplate.Steps.SelectMany(s => s.Actions).Any(a => a.IsFromStepPackageAndContainsSensitiveInputs(stepPackageInputSchemaQuery)) ||
            template.ProjectTemplate.Variables.Any(v => v.IsSensitive) ||
            template.ProjectTemplate.ProcessTemplateUsages.SelectMany(u => u.SensitiveParameterValues).Any();
    }
}
