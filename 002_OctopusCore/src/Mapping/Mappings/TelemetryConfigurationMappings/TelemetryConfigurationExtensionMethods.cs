/*
 * Builds the API resource for telemetry configuration from the stored model. It combines the
 * model's own fields, the last-modified user and time from its metadata, and the license checker's
 * enforcement flag. It also adds a self link resolved from the system telemetry configuration
 * route.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Features.Licensing;
using Octopus.Core.Model.Telemetry;
using Octopus.Core.Resources.Telemetry;
using Octopus.Core.Routes;
using Octopus.Core.Util;

namespace Octopus.Core.Mapping.Mappings.TelemetryConfigurationMappings;

public static class TelemetryConfigurationExtensionMethods
{
    public static TelemetryConfigurationResource ToTelemetryConfigurationResource(this TelemetryConfiguration source, ILicenseChecker licenseChecker)
    {
        // The metadata is read once and supplies both LastModifiedBy and LastModifiedOn.
        var metadata = source.GetMetadata();

        return new TelemetryConfigurationResource
        {
            Id = source.Id,
            Enabled = source.Enabled,
            LastModifiedBy = metadata.LastModifiedBy,
            LastModifiedOn = metadata.LastModifiedOn,
            ShowAsNewUntil = source.ShowAsNewUntil,
            IsTelemetryEnforced = licenseChecker.IsTelemetryEnforced,
            Links = CalvaDor.MessageContracts.LinkCollection.Self(UrlTemplate.Resolve(Route.Api.ForSystem().TelemetryConfiguration.Template, new { }))
        };
    }
}
