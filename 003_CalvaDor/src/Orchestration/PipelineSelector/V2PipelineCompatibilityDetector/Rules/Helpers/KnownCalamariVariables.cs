#nullable enable
using System.Collections.Generic;
using Octopus.Variables;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Helpers
{
    /// <summary>
    /// Names the server sends to Calamari that the newer pipeline does not need to act on, merged
    /// into KnownAndIgnoredVariables.VariablesToIgnore.
    /// </summary>
    public class KnownCalamariVariables
    {
        // These values are known to be set by the server, but are not used by Calamari.
        // They may be usde by custom scripts, and will be handled by the existing custom script steps.
        public static readonly IReadOnlyList<string> VariablesPassedToCalamariIgnoredByThePipeline = new[]
        {
            SpecialVariables.Action.EnabledFeatures,

            // Implemented by the script steps
            KnownVariables.Action.SubstituteInFiles.EnableNoMatchWarning,
            KnownVariables.Action.SubstituteInFiles.Targets,
            "Octopus.Action.SubstituteInFiles.Enabled",
            "Octopus.Action.SubstituteInFiles.OutputEncoding",

            // Used by the custom script executor, but only when running Calamari manually via a custom script
            SpecialVariables.PrintVariables,
            SpecialVariables.PrintEvaluatedVariables,
            // Used by the run-process command, which is outside of a pipeline context
            SpecialVariables.Calamari.CopyWorkingDirectoryIncludingKeyTo,
            // Used by the server to download a package used by health checks, but ignored when running Calamari
            // directly
            SpecialVariables.Calamari.PackageRetentionPercentFreeDiskSpaceRequired,

            // Used by the pipeline, but without a compatible custom mechanism to achieve the same result.
            // You can achieve approximately the same result by adding a step to the runbook to delete the scripts,
            // however:
            //  - The task log won't be collected
            //  - The maintenance scripts won't be deleted
            // This would largely defeat the point.
            SpecialVariables.DeleteScriptsOnCleanup
        };
    }
}
