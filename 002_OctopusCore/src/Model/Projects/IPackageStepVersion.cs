namespace Octopus.Core.Model.Projects
{
    /// <summary>
    /// The version chosen for one package of one step when a release is made: the action, the
    /// package reference within it (empty for the action's primary package) and the version.
    /// </summary>
    public interface IPackageStepVersion
    {
        string ActionName { get; }
        string PackageReferenceName { get; }
        string Version { get; }
    }
}
