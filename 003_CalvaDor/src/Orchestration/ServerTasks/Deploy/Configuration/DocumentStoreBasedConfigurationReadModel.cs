/*
 * Reads the features configuration document and the home configuration and maps each into the
 * execution domain's own configuration types. The feature configuration is fetched in a unit of
 * work on every call, while the home configuration is mapped synchronously from the injected
 * object.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Deployments;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Features;
using Octopus.Core.Persistence;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.ExecutionsV2.Model.Configuration;
using Octopus.Shared.Configuration;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Configuration;

/// <summary>
/// This class is a anti corruption layers that isolates features that the execution domain needs from other parts of octopus 
/// </summary>
public class DocumentStoreBasedConfigurationReadModel : IConfigurationReadModel
{
    IUnitOfWorkExecutor unitOfWorkExecutor;
    IHomeConfiguration homeConfiguration;

    public DocumentStoreBasedConfigurationReadModel(IUnitOfWorkExecutor unitOfWorkExecutor,
        IHomeConfiguration homeConfiguration)
    {
        this.unitOfWorkExecutor = unitOfWorkExecutor;
        this.homeConfiguration = homeConfiguration;
    }

    public async Task<ExecutionsFeatureConfiguration> GetFeatureConfiguration(CancellationToken cancellationToken)
    {
        // GetOrNullAsync yields null when no features configuration document is stored, and that
        // null is passed straight to the mapper.
        var featureConfiguration =
            await unitOfWorkExecutor.Execute<IDocumentStore<FeaturesConfiguration, string>, FeaturesConfiguration?>(
                async (featuresConfigurationDocumentStore, ct) =>
                    await featuresConfigurationDocumentStore.GetOrNullAsync(FeaturesConfiguration.SingletonId, ct),
                cancellationToken,
                nameof(GetFeatureConfiguration));
        return MapFromFeaturesConfigurationToExecutionsFeatureConfiguration.Map(featureConfiguration);
    }

    public ExecutionsHomeConfiguration GetHomeConfiguration()
    {
        // Mapped anew on each call; no result is cached.
        var home = MapFromHomeConfigurationToExecutionsHomeConfiguration.Map(homeConfiguration);
        return home;
    }
}
