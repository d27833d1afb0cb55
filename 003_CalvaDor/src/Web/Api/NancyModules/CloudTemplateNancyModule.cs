/*
 * Registers one system-scoped POST route that passes the id from /cloudtemplate/{id}/metadata to
 * CloudTemplateMetadataResponder, described as giving parameter metadata for cloud resource
 * templates.
 */
using Octopus.Core.Resources;
using CalvaDor.Web.Api.Actions;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.NancyModules
{
    public class CloudTemplateNancyModule : OctopusNancyModule
    {
        public CloudTemplateNancyModule() : base(RouteScoping.System)
        {
            Post["/cloudtemplate/{id}/metadata"] = () => CustomAction<CloudTemplateResource, CloudTemplateMetadataResponder>()
                .WithDescription("Provides parameter metadata for a cloud (AWS etc) resource template");
        }
    }
}
