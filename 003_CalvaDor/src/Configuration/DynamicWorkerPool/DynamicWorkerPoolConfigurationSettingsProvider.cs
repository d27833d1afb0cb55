/*
 * Exposes the dynamic worker pool settings as a configuration set that needs the ConfigureServer
 * permission and is hidden unless the license is an Octopus Cloud one. Reads map the stored model
 * to a resource, copying the leaser host, the plain API key and each pool template. Writes either
 * enable the pool or disable it. When enabling, the templates come from the request, else from the
 * model, else from a built-in legacy pair. Before disabling, a leftover key or templates are
 * rejected with a validation exception.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FluentValidation.Results;
using Octopus.Core.DynamicWorkerPool;
using Octopus.Core.Features.Configuration;
using Octopus.Core.Features.Licensing;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Resources;
using Octopus.Core.Util.OctopusClientResourceValidation;
using Octopus.Data.Model;
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;

namespace CalvaDor.Configuration.DynamicWorkerPool
{
    class DynamicWorkerPoolConfigurationSettingsProvider :
        ConfigurationSettingsProvider<Core.DynamicWorkerPool.DynamicWorkerPoolConfiguration, DynamicWorkerPoolConfigResource, IDynamicWorkerPoolConfigurationStore>,
        IRequiresPermission,
        Core.Configuration.IHiddenConfigurationSettings
    {
        private readonly ILicenseChecker licenseChecker;

        public DynamicWorkerPoolConfigurationSettingsProvider(IDynamicWorkerPoolConfigurationStore configurationDocumentStore, ILicenseChecker licenseChecker) : base(configurationDocumentStore)
        {
            this.licenseChecker = licenseChecker;
        }

        public override string Id => DynamicWorkerPoolConfigurationStore.SingletonId;

        public override string ConfigurationSetName => "Dynamic Worker Pool";
        public override string Description => "Dynamic worker pool configuration";
        public Permission RequiredSystemPermission => Permission.ConfigureServer;
        /// <summary>
        /// This is evaluated on each access, so the set becomes visible as soon as the license
        /// checker reports an Octopus Cloud license.
        /// </summary>
        public bool IsHidden => !licenseChecker.IsCurrentOctopusCloudLicense();

        public override ValueTask<List<IConfigurationValue>> GetConfigurationValues(CancellationToken cancellationToken)
        {
            // The list is empty, so this set contributes no individual configuration values; its
            // content travels only through the resource mapping.
            return ValueTask.FromResult(new List<IConfigurationValue>());
        }

        protected override DynamicWorkerPoolConfigResource MapToResource(Core.DynamicWorkerPool.DynamicWorkerPoolConfiguration model)
        {
            // The sensitive API key is unwrapped to its plain value, or null when the model holds
            // none.
            return new DynamicWorkerPoolConfigResource
            {
                Id = model.Id,
                LeaserHost = model.LeaserHost,
                LeaserApiKey = model.LeaserApiKey?.Value,
                PoolTemplates = model.PoolTemplates.Select(t => new DynamicWorkerPoolTemplateResource
                {
                    Name = t.Name,
                    Description = t.Description,
                    WorkerType = t.WorkerType,
                    IsDefault = t.IsDefault
                }).ToArray()
            };
        }

        protected override void ModifyModel(DynamicWorkerPoolConfigResource resource, Core.DynamicWorkerPool.DynamicWorkerPoolConfiguration model)
        {
            // Enabling needs both host and key to be non-blank; blank or whitespace in either
            // falls through to the disable path below.
            if (!string.IsNullOrWhiteSpace(resource.LeaserHost) && !string.IsNullOrWhiteSpace(resource.LeaserApiKey))
            {
                // Enabling
                var templates = resource.PoolTemplates?.Select(t => new Core.DynamicWorkerPool.DynamicWorkerPoolTemplate(t.Name, t.Description, t.WorkerType)
                {
                    IsDefault = t.IsDefault
                }).ToArray();

                // This is null only when the request omitted PoolTemplates. An empty array is not
                // null, so it enables the pool with zero templates instead of falling back.
                if (templates is not null)
                {
                    // Pool templates were explicitly set
                    model.SetEnabled(resource.LeaserHost, resource.LeaserApiKey.ToSensitiveString(), templates);
                    return;
                }

                // When the request omits templates, the ones already stored are reused, for
                // example when only the host or key changes.
                if (model.PoolTemplates.Any())
                {
                    // Keep the pool templates that are already present
                    model.SetEnabled(resource.LeaserHost, resource.LeaserApiKey.ToSensitiveString(), model.PoolTemplates);
                    return;
                }

                // No pool templates defined at all, so fall back to the legacy templates
                model.SetEnabled(resource.LeaserHost, resource.LeaserApiKey.ToSensitiveString(), GetLegacyTemplates());
                return;
            }

            // Maybe disable
            var exceptions = new List<ValidationFailure>();
            // The host is given but the key is blank, so enabling was requested without a key.
            if (!string.IsNullOrWhiteSpace(resource.LeaserHost) && string.IsNullOrWhiteSpace(resource.LeaserApiKey))
            {
                exceptions.Add(new ValidationFailure(nameof(resource.LeaserApiKey), "Leaser API key must be provided if dynamic worker pools is enabled."));
            }

            // A non-blank key here means the host is blank, since both set would have enabled
            // above; so this failure and the previous one never fire together.
            if (!string.IsNullOrWhiteSpace(resource.LeaserApiKey))
            {
                exceptions.Add(new ValidationFailure(nameof(resource.LeaserApiKey), "Leaser API key may only be set if leaser host is provided."));
            }
            // Null templates count as absent. A non-empty list is rejected because templates only
            // apply when enabled, while an empty list passes.
            if (resource.PoolTemplates?.Any() == true)
            {
                exceptions.Add(new ValidationFailure(nameof(resource.PoolTemplates), "Pool templates may only be set if dynamic worker pools is enabled."));
            }

            // All failures are collected before throwing, so one exception reports every problem
            // and the model is left unchanged.
            if (exceptions.Any())
            {
                throw new DomainValidationException(new ValidationResult(exceptions));
            }

            // This is reached only when host and key are both blank and no templates were sent.
            model.SetDisabled();
        }

        /// <summary>
        /// This is the fallback when enabling with no templates in the request or the model; the
        /// Windows template is marked as the default.
        /// </summary>
        private Core.DynamicWorkerPool.DynamicWorkerPoolTemplate[] GetLegacyTemplates()
        {
            return
            [
                new Core.DynamicWorkerPool.DynamicWorkerPoolTemplate("Hosted Windows", "Default pool of Windows workers from the Dynamic Worker service", "WindowsDefault") { IsDefault = true },
                new Core.DynamicWorkerPool.DynamicWorkerPoolTemplate("Hosted Ubuntu", "Default pool of Ubuntu workers from the Dynamic Worker service", "UbuntuDefault")
            ];
        }
    }

    /// <summary>
    /// Each of the three string fields is marked Required; IsDefault is false when omitted.
    /// </summary>
    [OctopusClientShouldNotImplementThis("This is only needed for Octopus Cloud, and not supported for On-Prem installs")]
    public class DynamicWorkerPoolTemplateResource
    {
        [System.ComponentModel.DataAnnotations.Required]
        public string Name { get; set; }
        [System.ComponentModel.DataAnnotations.Required]
        public string Description { get; set; }
        [System.ComponentModel.DataAnnotations.Required]
        public string WorkerType { get; set; }
        public bool IsDefault { get; set; }
    }
}
