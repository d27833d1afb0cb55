/*
 * Converts the stored retention default configuration into its API resource, taking the
 * last-modified user and time from the entity's metadata and copying the retention days. The self
 * link resolves the system-level retention configuration route with an empty value object, so it
 * carries no entity id.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Features.Configuration.Server.MessageContracts;
using Octopus.Core.Model.Configuration;
using Octopus.Core.Routes;
using Octopus.Core.Util;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Mapping.Mappings.RetentionDefaultConfigurationMappings;

public static class RetentionDefaultConfigurationExtensionMethods
{
    public static RetentionDefaultConfigurationResource ToRetentionDefaultConfigurationResource(
        this RetentionDefaultConfiguration source)
    {
        var metadata = source.GetMetadata();

        var retentionDefaulConfigurationResource = new RetentionDefaultConfigurationResource
        {
            Id = source.Id,
            LastModifiedBy = metadata.LastModifiedBy,
            LastModifiedOn = metadata.LastModifiedOn,
            RetentionDays = source.RetentionDays,
            Links = LinkCollection.Self(UrlTemplate.Resolve(Route.Api.ForSystem().RetentionDefaultConfiguration.Template, new { }))
        };

        return retentionDefaulConfigurationResource;
    }
}
