/*
 * Exposes the server's web request proxy settings as a configuration set that cannot be changed
 * through the API. All values come from the IProxyConfiguration passed to the constructor.
 * GetConfigurationValues lists five values that each need a restart, and GetResource copies the
 * same settings into a ProxyConfigurationResource. ModifyFromResource always throws, so this
 * provider refuses every update.
 */
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Resources;
using Octopus.Data.Model;
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;
using CalvaDor.MessageContracts;
using Octopus.Shared.Configuration;

namespace CalvaDor.Configuration.Proxy
{
    public class ProxyConfigurationSettingsProvider : ConfigurationSettingsProvider<ProxyConfigurationResource>
    {
        /// <summary>
        /// This is only read, never written, because updates are refused.
        /// </summary>
        private readonly IProxyConfiguration proxyConfigurationStore;

        public ProxyConfigurationSettingsProvider(IProxyConfiguration proxyConfigurationStore)
        {
            this.proxyConfigurationStore = proxyConfigurationStore;
        }

        public override string Id => ProxyConfigurationResource.SingletonId;
        public override string ConfigurationSetName => "Web Request Proxy";
        public override string Description => "Server proxy configuration settings";

        public override ValueTask<List<IConfigurationValue>> GetConfigurationValues(CancellationToken _)
        {
            // The password is turned into a SensitiveString so it is listed as a sensitive value.
            // The port is a plain int here, but it becomes nullable on the resource.
            return ValueTask.FromResult(new List<IConfigurationValue>()
            {
                new ConfigurationValue<bool>("Octopus.Proxy.UseDefaultProxy", proxyConfigurationStore.UseDefaultProxy, requiresRestart:true, description: ProxyConfigurationResource.UseDefaultProxyDescription),
                new ConfigurationValue<string>("Octopus.Proxy.ProxyHost", proxyConfigurationStore.CustomProxyHost, requiresRestart:true, description: ProxyConfigurationResource.ProxyHostDescription),
                new ConfigurationValue<int>("Octopus.Proxy.ProxyPort", proxyConfigurationStore.CustomProxyPort, requiresRestart:true, description: ProxyConfigurationResource.ProxyPortDescription),
                new ConfigurationValue<string>("Octopus.Proxy.ProxyUsername", proxyConfigurationStore.CustomProxyUsername, requiresRestart:true, description: ProxyConfigurationResource.ProxyUsernameDescription),
                new ConfigurationValue<SensitiveString>("Octopus.Proxy.ProxyPassword", proxyConfigurationStore.CustomProxyPassword.ToSensitiveString(), requiresRestart:true, description: ProxyConfigurationResource.ProxyPasswordDescription)
            });
        }

        public override object GetResource()
        {
            // The password is wrapped with SensitiveValue.ForOutbound before being returned.
            // ProxyEnvironmentVariables is not set here because the resource fills it itself.
            return new ProxyConfigurationResource
            {
                UseDefaultProxy = proxyConfigurationStore.UseDefaultProxy,
                ProxyHostName = proxyConfigurationStore.CustomProxyHost,
                ProxyPort = proxyConfigurationStore.CustomProxyPort,
                ProxyUsername = proxyConfigurationStore.CustomProxyUsername,
                ProxyPassword = SensitiveValue.ForOutbound(proxyConfigurationStore.CustomProxyPassword)
            };
        }

        /// <summary>
        /// The method is not async, so the DomainException is thrown directly at the call instead
        /// of being returned in a faulted task.
        /// </summary>
        public override Task ModifyFromResource(object resource, CancellationToken cancellationToken)
        {
            throw new DomainException("Setting the proxy configuration through the API is not supported.");
        }
    }
}
