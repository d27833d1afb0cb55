/*
 * Carries a page size and a function that produces a link template from a RouteProvider.
 */
using System;

namespace CalvaDor.Web.Infrastructure.Api
{
    public interface IPaginated
    {
        int ItemsPerPage { get; set; }
        Func<RouteProvider, string> GetLinkTemplate { get; set; }
    }
}
