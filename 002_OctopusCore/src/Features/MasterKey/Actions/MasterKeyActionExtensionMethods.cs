/*
 * Shared helper for master key actions that reports whether a step-package contribution has any
 * input its package schema marks as sensitive.
 */
using Octopus.Core.Model.Projects;
using Octopus.Core.StepPackages;

namespace Octopus.Core.Features.MasterKey.Actions;

public static class MasterKeyActionExtensionMethods
{
    /// <summary>
    /// The &amp;&amp; short-circuits, so the non-null-asserted StepPackageId and StepPackageVersion
    /// are read only after IsFromStepPackage returns true. An empty list of sensitive paths gives
    /// false.
    /// </summary>
    public static bool IsFromStepPackageAndContainsSensitiveInputs(
        this IMayBeFromAStepPackage contribution,
        IStepPackageInputSchemaQuery stepPackageInputSchemaQuery)
        => contribution.IsFromStepPackage()
           && stepPackageInputSchemaQuery
               .GetSensitiveValuePaths(
                   contribution.StepPackageId!,
                   contribution.StepPackageVersion!,
                   contribution.Inputs
               ).Any();
}
