/*
 * Describes a paginated custom query endpoint. The given resource type is always added, the page
 * size defaults to 30, and GetLinkTemplate supplies the link template from a RouteProvider.
 */
using System;

namespace CalvaDor.Web.Infrastructure.Api
{
    public class CustomQueryResponseDescriptor<TActionResponder> : ResponseDescriptor, IPaginated where TActionResponder : CustomQueryResponder<TActionResponder>
    {
        public CustomQueryResponseDescriptor(Type resourceType)
            : base(typeof(TActionResponder))
        {
            ResourceTypes.Add(resourceType);
            ItemsPerPage = 30;
        }

        public int ItemsPerPage { get; set; }

        public Func<RouteProvider, string> GetLinkTemplate { get; set; }

    }
}
