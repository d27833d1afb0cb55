namespace Octopus.Core.StepPackages
{
    /// <summary>
    /// Provide file/package information evaluating variable expressions
    /// in for example, JSON file content
    /// </summary>
    public interface IPackageInformationRetriever
    {
        /// <summary>
        /// May return null, so callers must handle a missing value.
        /// </summary>
        string? GetValue(string referenceId, string property);
    }
}
