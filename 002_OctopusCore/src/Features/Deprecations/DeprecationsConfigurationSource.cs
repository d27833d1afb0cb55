/*
 * Loads the single DeprecationsConfiguration document inside its own unit of work. Callers such as
 * ExampleEndpointDeprecation.IsFeatureEnabled can read it without holding a store themselves.
 */
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Deprecations;

namespace Octopus.Core.Features.Deprecations;

public class DeprecationsConfigurationSource : IDeprecationsConfigurationSource
{
    readonly IUnitOfWorkExecutor unitOfWorkExecutor;

    public DeprecationsConfigurationSource(
        IUnitOfWorkExecutor unitOfWorkExecutor)
    {
        this.unitOfWorkExecutor = unitOfWorkExecutor;
    }

    public async Task<DeprecationsConfiguration> GetDeprecationsConfiguration(CancellationToken cancellationToken)
    {
        return await unitOfWorkExecutor.Execute<Persistence.IDocumentStore<DeprecationsConfiguration, string>, DeprecationsConfiguration>(async (deprecationsDocumentStore, ct) =>
        {
            // Always reads by the fixed SingletonId, so every call returns the same record.
            return await deprecationsDocumentStore.GetAsync(DeprecationsConfiguration.SingletonId, ct);
        }, cancellationToken, nameof(GetDeprecationsConfiguration));
    }
}
