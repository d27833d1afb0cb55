/*
 * Returns the maintenance configuration as a resource. The configuration is a single stored record
 * read by its fixed singleton id. The handler maps that entity with the
 * ToMaintenanceConfigurationResource extension and wraps the result in the response.
 */
using Octopus.Core.Features.Maintenance.MessageContracts;
using Octopus.Core.Mapping.Mappings;
using Octopus.Core.Mapping.Mappings.MaintenanceConfigurationMappings;
using Octopus.Core.Model.Maintenance;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Maintenance;

public class GetMaintenanceConfigurationRequestHandler : IHandleRequest<GetMaintenanceConfigurationRequest, GetMaintenanceConfigurationResponse>
{
    private readonly IReadOnlyDocumentStore<MaintenanceConfiguration, string> documentStore;

    public GetMaintenanceConfigurationRequestHandler(IReadOnlyDocumentStore<MaintenanceConfiguration, string> documentStore)
    {
        this.documentStore = documentStore;
    }

    public async Task<GetMaintenanceConfigurationResponse> Handle(GetMaintenanceConfigurationRequest request, CancellationToken cancellationToken)
    {
        // There is one configuration record, so the request carries no id and the handler always
        // reads the singleton one.
        var entity = await documentStore.GetAsync(MaintenanceConfiguration.SingletonId, cancellationToken);

        var resource = entity.ToMaintenanceConfigurationResource();

        return new GetMaintenanceConfigurationResponse(resource);
    }
}
