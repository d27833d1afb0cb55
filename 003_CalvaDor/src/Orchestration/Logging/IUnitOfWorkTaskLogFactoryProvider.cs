/*
 * Builds a task log factory bound to the supplied task log state provider.
 */
using Octopus.Core.Diagnostics;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace CalvaDor.Orchestration.Logging;

public interface IUnitOfWorkTaskLogFactoryProvider
{
    ITaskLogFactory Get(ITaskLogStateProvider stateProvider);
}
