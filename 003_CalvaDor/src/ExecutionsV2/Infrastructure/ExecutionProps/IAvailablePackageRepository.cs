/*
 * Declares a synchronous getter for the available packages.
 */
using CalvaDor.ExecutionsV2.Model.ExecutionProps;

namespace CalvaDor.ExecutionsV2.Infrastructure.ExecutionProps;

public interface IAvailablePackageRepository
{
    AvailablePackages GetAvailablePackages();
}
