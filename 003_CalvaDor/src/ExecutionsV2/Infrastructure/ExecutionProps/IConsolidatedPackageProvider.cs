/*
 * Declares a getter that returns the Calamari consolidated package API, aliased here as
 * ConsolidatedPackageApi.
 */
using ConsolidatedPackageApi = Octopus.Calamari.ConsolidatedPackage.Api.IConsolidatedPackage;

namespace CalvaDor.ExecutionsV2.Infrastructure.ExecutionProps;

public interface IConsolidatedPackageProvider
{
    ConsolidatedPackageApi GetConsolidatedPackage();
}
