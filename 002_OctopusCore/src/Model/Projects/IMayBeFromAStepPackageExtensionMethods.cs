namespace Octopus.Core.Model.Projects
{
    public static class IMayBeFromAStepPackageExtensionMethods
    {
        public static bool IsFromStepPackage(this IMayBeFromAStepPackage obj)
        {
            // Both StepPackageVersion and Inputs must be set; StepPackageId is not checked.
            return obj.StepPackageVersion != null && obj.Inputs != null;
        }
    }
}
