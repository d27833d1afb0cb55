namespace CalvaDor.MessageContracts;

/// <summary>
/// A resource (an action, a target) that may come from a step package: the package's id and
/// version and the inputs it was given.
/// </summary>
public interface IMayBeFromAStepPackageResource
{
    string? StepPackageId { get; }

    string? StepPackageVersion { get; }

    StepPackageInputsResource? Inputs { get; }
}

public static class MayBeFromAStepPackageResourceExtensionMethods
{
    /// <summary>
    /// Needs both a version and inputs; a step package id alone does not count.
    /// </summary>
    public static bool IsFromStepPackage(this IMayBeFromAStepPackageResource resource)
    {
        return resource.StepPackageVersion != null && resource.Inputs != null;
    }
}
