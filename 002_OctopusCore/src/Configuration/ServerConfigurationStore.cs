/*
 * Stores the singleton server configuration document through the base document store and exposes
 * the server URI. A memento that caches server configuration is reset whenever the URI is written.
 */
using System;
using Octopus.Core.Model.Configuration.Server;
using Octopus.Core.Serialization;
using Octopus.Data.Storage.Configuration;
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;
using CalvaDor.Extensibility.HostServices.Configuration;

namespace Octopus.Core.Configuration
{
    public class ServerConfigurationStore : ConfigurationDocumentStore<ServerConfiguration>, IServerConfigurationStore, IWriteableServerConfigurationStore
    {
        /// <summary>
        /// Lazy, so the memento is only resolved the first time the URI is changed, not when the
        /// store is constructed.
        /// </summary>
        private readonly Lazy<IServerConfigurationMemento> serverConfigurationMomento;

        public ServerConfigurationStore(IConfigurationStore configurationStore,
            Lazy<IServerConfigurationMemento> serverConfigurationMomento) : base(configurationStore)
        {
            this.serverConfigurationMomento = serverConfigurationMomento;
        }

        public override string Id => ServerConfiguration.SingletonId;

        public string GetServerUri() => GetProperty(s => s.ServerUri);

        public void SetServerUri(string serverUri)
        {
            SetProperty(p => { p.ChangeServerUri(serverUri); });
            // Reset runs only after SetProperty returns, so a write that throws leaves the memento
            // untouched.
            OnConfigurationChanged();
        }

        void OnConfigurationChanged()
        {
            serverConfigurationMomento.Value.Reset();
        }
    }
}
