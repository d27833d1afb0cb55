/*
 * Loads the single performance configuration document, stored under the key "performance", through
 * a read-only store. It then maps that document to a resource with
 * ToPerformanceConfigurationResource and wraps the resource in the response. Nothing is changed or
 * cached between calls. The command handler in this folder reads and writes the same key, so the
 * two stay consistent only while both use that literal.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Configuration.Performance.MessageContracts;
using Octopus.Core.Mapping.Mappings.PerformanceConfigurationMappings;
using Octopus.Core.Model.Configuration.Performance;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Configuration.Performance
{
    public class GetPerformanceConfigurationRequestHandler : IHandleRequest<GetPerformanceConfigurationRequest, GetPerformanceConfigurationResponse>
    {
        readonly IReadOnlyDocumentStore<PerformanceConfiguration, string> performanceConfigurationStore;

        public GetPerformanceConfigurationRequestHandler(
            IReadOnlyDocumentStore<PerformanceConfiguration, string> performanceConfigurationStore)
        {
            this.performanceConfigurationStore = performanceConfigurationStore;
        }

        public async Task<GetPerformanceConfigurationResponse> Handle(GetPerformanceConfigurationRequest request, CancellationToken cancellationToken)
        {
            // The same literal key is used by SetPerformanceConfigurationCommandHandler; changing
            // one without the other would make reads and writes address different documents.
            var configuration = await performanceConfigurationStore.GetAsync("performance", cancellationToken);
            return new GetPerformanceConfigurationResponse(configuration.ToPerformanceConfigurationResource());
        }
    }
}
