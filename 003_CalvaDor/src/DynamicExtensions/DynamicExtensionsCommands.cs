/*
 * Adds two options to the configure command: one switches dynamic extensions on or off, and one
 * overrides their base URL. Each option's callback writes the value straight to the checks
 * configuration store.
 */
using System;
using System.Collections.Generic;
using Octopus.Core.DynamicExtensions;
using Octopus.Core.WebPortal;
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;
using Serilog;

namespace CalvaDor.DynamicExtensions
{
    public class DynamicExtensionsCommands : IContributeToConfigureCommand
    {
        private readonly ILogger logger;

        /// <summary>
        /// Both dependencies are lazy, so they are resolved only when an option's callback actually
        /// runs.
        /// </summary>
        readonly Lazy<IDynamicExtensionsChecksConfigurationStore> configurationStore;
        readonly Lazy<IWebConfigurationMemento> webConfiguration;

        public DynamicExtensionsCommands(ILogger logger, Lazy<IDynamicExtensionsChecksConfigurationStore> configurationStore, Lazy<IWebConfigurationMemento> webConfiguration)
        {
            this.logger = logger;
            this.configurationStore = configurationStore;
            this.webConfiguration = webConfiguration;
        }

        public IEnumerable<ConfigureCommandOption> GetOptions()
        {
            yield return new ConfigureCommandOption(
                "dynamicExtensionsEnabled=",
                "Enable/disable dynamic extensions.",
                v =>
                {
                    logger.Information("Dynamic Extensions enabled: {Value:l}", v);
                    // bool.Parse accepts only "true" or "false", in any case. Any other text
                    // throws before the store is changed.
                    configurationStore.Value.SetIsEnabled(bool.Parse(v));
                    // The cached web configuration is reset only after the new enabled flag has
                    // been stored, so it is rebuilt with that flag. A base-URL override does not
                    // reset it.
                    webConfiguration.Value.Reset();
                });
            yield return new ConfigureCommandOption(
                "dynamicExtensionsBaseUrl=",
                "Override the DynamicExtensions base URL.",
                v =>
                {
                    logger.Information("DynamicExtensions base URL overridden: {Value:l}", v);
                    configurationStore.Value.SetConfigurationBaseUrl(v);
                },
                true,
                false,
                false);
        }
    }
}
