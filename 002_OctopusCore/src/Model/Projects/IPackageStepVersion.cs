namespace Octopus.Core.Model.Projects
{
    /// <summary>
    /// The package version chosen for one package reference of one step.
    /// </summary>
    public interface IPackageStepVersion
    {
        string ActionName { get; }

        string PackageReferenceName { get; }

        string Version { get; }
    }
}
