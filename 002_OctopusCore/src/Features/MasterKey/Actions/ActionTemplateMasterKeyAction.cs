/*
 * Limits the base rotate and reset pass over ActionTemplate rows to templates holding sensitive
 * data, using a step package input schema query for templates built from step packages.
 */
using System.Linq;
using Octopus.Core.Model;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Projects;
using Octopus.Core.StepPackages;
using Serilog;

namespace Octopus.Core.Features.MasterKey.Actions;

public class ActionTemplateMasterKeyAction : AbstractMasterKeyAction<ActionTemplate, string>
{
    readonly IStepPackageInputSchemaQuery stepPackageInputSchemaQuery;

    public ActionTemplateMasterKeyAction(IMasterKeyTransactionProvider transactionProvider,
        IRawEventStore eventStore,
        IStepPackageInputSchemaQuery stepPackageInputSchemaQuery,
        ILogger logger)
        : base(transactionProvider, eventStore, logger)
    {
        this.stepPackageInputSchemaQuery = stepPackageInputSchemaQuery;
    }

    /// <summary>
    /// A template qualifies when a sensitive parameter has a default, a property value is flagged
    /// sensitive (a null value counts as not sensitive), or its step package inputs are sensitive;
    /// skipped templates still count in the result total but are neither saved nor recorded.
    /// </summary>
    protected override bool ShouldHandle(ActionTemplate template)
    {
        // Check if there is actually anything sensitive to be rotated or reset
        return template.Parameters.Any(p => p.IsSensitive() && p.HasDefault)
               || template.Properties.Any(p => p.Value?.IsSensitive == true)
               || template.IsFromStepPackageAndContainsSensitiveInputs(stepPackageInputSchemaQuery);
    }
}
