/*
 * Asynchronously supplies the migrator and the validator as strings, one method for each.
 */
namespace Octopus.Core.StepPackages
{
    public interface IStepFrameworkToolStore
    {
        Task<string> GetMigrator(CancellationToken cancellationToken);
        Task<string> GetValidator(CancellationToken cancellationToken);
    }
}
