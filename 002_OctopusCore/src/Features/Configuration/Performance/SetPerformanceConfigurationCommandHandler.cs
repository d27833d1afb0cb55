/*
 * Performs a read-modify-write on the "performance" document. It loads the document from a
 * writable store, overwrites only DefaultDashboardRenderMode, and saves it with Update. It then
 * maps the same in-memory object to the response resource. The load must come before the change so
 * that the other stored fields are carried through unchanged rather than replaced.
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
    public class SetPerformanceConfigurationCommandHandler : IHandleCommand<SetPerformanceConfigurationCommand, SetPerformanceConfigurationResponse>
    {
        readonly IDocumentStore<PerformanceConfiguration, string> performanceConfigurationStore;

        public SetPerformanceConfigurationCommandHandler(
            IDocumentStore<PerformanceConfiguration, string> performanceConfigurationStore)
        {
            this.performanceConfigurationStore = performanceConfigurationStore;
        }

        public async Task<SetPerformanceConfigurationResponse> Handle(SetPerformanceConfigurationCommand command, CancellationToken cancellationToken)
        {
            var configuration = await performanceConfigurationStore.GetAsync("performance", cancellationToken);

            // Only this field is changed; every other value on the loaded document is written back
            // as it was read.
            configuration.DefaultDashboardRenderMode = command.DefaultDashboardRenderMode;

            // Update is awaited before the response is built, so a failed save throws here and no
            // response is returned.
            await performanceConfigurationStore.Update(configuration, cancellationToken);

            // The resource is mapped from the object just saved, not re-read, so it shows the
            // command's render mode even before any reload.
            return new SetPerformanceConfigurationResponse(configuration.ToPerformanceConfigurationResource());
        }
    }
}
