/*
 * Exposes configuration sections over system-scoped routes: a list of section metadata, one
 * section, its item metadata, its values, and a PUT that updates those values. The metadata,
 * values and update routes use the CustomAction overload with one type argument, which names only
 * the responder and no resource type. Every route sets an empty description.
 */
using Octopus.Data.Resources;
using CalvaDor.Web.Api.Actions.Configuration;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.NancyModules
{
    public class ConfigurationNancyModule : OctopusNancyModule
    {
        public ConfigurationNancyModule() : base(RouteScoping.System)
        {
            Get["/configuration"] = () => CustomAction<ResourceCollection<ConfigurationSectionMetadata>, ConfigurationSectionListResponder>().WithDescription("");
            Get["/configuration/{id}"] = () => CustomAction<ConfigurationSectionMetadata, ConfigurationSectionMetadataResponder>().WithDescription("");
            Get["/configuration/{id}/metadata"] = () => CustomAction<ConfigurationItemMetadataResponder>().WithDescription("");
            Get["/configuration/{id}/values"] = () => CustomAction<ConfigurationItemValuesResponder>().WithDescription("");
            Put["/configuration/{id}/values"] = () => CustomAction<ConfigurationItemUpdateResponder>().WithDescription("");
        }
    }
}
