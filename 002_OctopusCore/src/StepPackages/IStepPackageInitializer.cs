namespace Octopus.Core.StepPackages
{
    /// <summary>
    /// Acquires built-in step packages.
    /// Pulls the zip, extracts it into memory and then delegates to an IPackageLoaders to figure out if the package
    /// is one of:
    ///  * a script package (something with reference implementations in .sh or .ps1)
    ///  * something that is not a script package (built-in/csharp explicitly defined by Acquire.json at build time for every file,
    ///  >> built on a lighter weight impl then scripting packages like this one)
    /// </summary>
    public interface IStepPackageInitializer
    {
        /// <summary>
        /// Takes only a token, so the implementation decides which built-in packages to acquire.
        /// </summary>
        Task Initialize(CancellationToken token);
    }
}
