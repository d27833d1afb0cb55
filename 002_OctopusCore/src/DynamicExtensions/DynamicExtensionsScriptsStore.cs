/*
 * Reads and writes the dynamic extensions settings inside the configuration document whose id is
 * the configuration's SingletonId, and defines a resource shape that returns script details with
 * server information. Writes go through SetSettings, which stores the new settings and then resets
 * the web configuration memento.
 */
using System;
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;
using Octopus.Data.Storage.Configuration;
using Octopus.Core.WebPortal;

namespace Octopus.Core.DynamicExtensions
{
    public class DynamicExtensionsScriptsResource
    {
        public bool ConfigurationRetrieved { get; set; }
        public string SerialHash { get; set; }
        public string InstallationId { get; set; }
        public string ServerVersion { get; set; }
        public string ServerApiVersion { get; set; }
        
        public DynamicExtensionsJsFile[] Scripts { get; set; }
    }
    
    public class DynamicExtensionsScriptsConfigurationStore : ConfigurationDocumentStore<DynamicExtensionsScriptsConfiguration>, IDynamicExtensionsScriptsConfigurationStore
    {
        /// <summary>
        /// Lazy, so the memento is resolved only when SetSettings first needs it, not when the
        /// store is constructed.
        /// </summary>
        private readonly Lazy<IWebConfigurationMemento> webConfiguration;
        private readonly IDynamicExtensionsService dynamicExtensionsService;

        public DynamicExtensionsScriptsConfigurationStore(IConfigurationStore configurationStore, Lazy<IWebConfigurationMemento> webConfiguration, IDynamicExtensionsService dynamicExtensionsService) : base(configurationStore)
        {
            this.webConfiguration = webConfiguration;
            this.dynamicExtensionsService = dynamicExtensionsService;
        }

        public override string Id => DynamicExtensionsScriptsConfiguration.SingletonId;

        public DynamicExtensionsSettings GetSettings()
        {
            return GetProperty(doc => doc.Settings);
        }

        /// <summary>
        /// The reset comes after SetProperty, so it runs only once the new settings have been set
        /// on the document.
        /// </summary>
        public void SetSettings(DynamicExtensionsSettings settings)
        {
            SetProperty(doc => doc.Settings = settings);
            webConfiguration.Value.Reset();
        }
    }
}
