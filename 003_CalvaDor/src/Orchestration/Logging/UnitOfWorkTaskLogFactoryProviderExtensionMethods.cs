using Octopus.Core.Diagnostics;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace CalvaDor.Orchestration.Logging
{
    /// <summary>
    /// Extension method that gives a task log factory backed by a new stateless log state on each
    /// call.
    /// </summary>
    public static class UnitOfWorkTaskLogFactoryProviderExtensionMethods
    {
        /// <summary>
        /// Use this for really really low level logging that is not possible to link to anything useful else
        /// (generally in infrastructure level classes and things like Scripting logging).
        /// This will let us have some logging, before we can see it
        /// </summary>
        public static ITaskLogFactory GetStateless(this IUnitOfWorkTaskLogFactoryProvider provider)
        {
            var statelessTaskLogState = new StatelessTaskLogStateProvider();
            return provider.Get(statelessTaskLogState);
        }
    }
}
