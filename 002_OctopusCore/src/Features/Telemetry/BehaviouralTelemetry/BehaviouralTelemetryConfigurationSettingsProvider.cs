/*
 * Exposes the behavioural telemetry configuration document as a hidden settings set that only
 * system administrators can use. The base provider loads the document from the store, and the two
 * overrides translate between the stored model and the client resource. No individual
 * configuration values are listed.
 */
using Octopus.Core.Configuration;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Configuration;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Config;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry;

class BehaviouralTelemetryConfigurationSettingsProvider : ConfigurationSettingsProvider<BehaviouralTelemetryConfiguration, BehaviouralTelemetryConfigurationResource, IBehaviouralTelemetryConfigurationStore>,
                                                          IRequiresPermission,
                                                          IHiddenConfigurationSettings
{
    public BehaviouralTelemetryConfigurationSettingsProvider(IBehaviouralTelemetryConfigurationStore configurationDocumentStore)
        : base(configurationDocumentStore)
    {
    }

    /// <summary>
    /// Must match the document id the initializer loads and inserts.
    /// </summary>
    public override string Id => "behavioural-telemetry";

    public override string ConfigurationSetName => "Behavioural Telemetry";

    public override string Description => "Behavioural Telemetry configuration";

    /// <summary>
    /// Callers without AdministerSystem cannot use this settings set.
    /// </summary>
    public Permission RequiredSystemPermission => Permission.AdministerSystem;

    public bool IsHidden => true;

    /// <summary>
    /// Returns an empty list, so none of these settings show up as individual configuration values.
    /// </summary>
    public override ValueTask<List<IConfigurationValue>> GetConfigurationValues(CancellationToken token)
    {
        return new ValueTask<List<IConfigurationValue>>(new List<IConfigurationValue>());
    }

    /// <summary>
    /// ForceEnable is not copied, so the resource reports false.
    /// </summary>
    protected override BehaviouralTelemetryConfigurationResource MapToResource(BehaviouralTelemetryConfiguration model)
    {
        return new BehaviouralTelemetryConfigurationResource
        {
            Id = model.Id,
            Endpoint = model.Endpoint
        };
    }

    protected override void ModifyModel(BehaviouralTelemetryConfigurationResource resource, BehaviouralTelemetryConfiguration model)
    {
        // Only Endpoint is written back; the model's Id and other fields keep their stored values.
        model.Endpoint = resource.Endpoint;
    }
}
