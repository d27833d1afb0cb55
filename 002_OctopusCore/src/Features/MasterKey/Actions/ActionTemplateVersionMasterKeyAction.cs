/*
 * Does the same filtering as the ActionTemplate action, but for ActionTemplateVersion rows, so
 * only versions holding sensitive defaults, properties or step package inputs get rotated or
 * reset.
 */
using System.Linq;
using Octopus.Core.Model;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Projects;
using Octopus.Core.StepPackages;
using Serilog;

namespace Octopus.Core.Features.MasterKey.Actions;

public class ActionTemplateVersionMasterKeyAction : AbstractMasterKeyAction<ActionTemplateVersion, string>
{
    readonly IStepPackageInputSchemaQuery stepPackageInputSchemaQuery;

    public ActionTemplateVersionMasterKeyAction(IMasterKeyTransactionProvider transactionProvider,
        IRawEventStore eventStore,
        IStepPackageInputSchemaQuery stepPackageInputSchemaQuery,
        ILogger logger)
        : base(transactionProvider, eventStore, logger)
    {
        this.stepPackageInputSchemaQuery = stepPackageInputSchemaQuery;
    }

    /// <summary>
    /// Short-circuit order means the schema query is only consulted when neither parameters nor
    /// properties are sensitive; a version that fails all three checks is counted but never saved,
    /// recorded or logged as processed.
    /// </summary>
    protected override bool ShouldHandle(ActionTemplateVersion template)
    {
        // Check if there is actually anything sensitive to be rotated or reset
        return template.Parameters.Any(p => p.IsSensitive() && p.HasDefault)
               || template.Properties.Any(p => p.Value?.IsSensitive == true)
               || template.IsFromStepPackageAndContainsSensitiveInputs(stepPackageInputSchemaQuery);
    }
}
