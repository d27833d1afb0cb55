/*
 * Declares a synchronous getter for the available deployment tools.
 */
namespace CalvaDor.ExecutionsV2.Infrastructure.ExecutionProps;

public interface IAvailableDeploymentToolsRepository
{
    AvailableDeploymentTools GetAvailableDeploymentTools();
}
