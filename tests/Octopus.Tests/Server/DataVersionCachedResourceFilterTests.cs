/*
 * Exercises the resource filter that can answer a request from cache when its data-version header
 * matches the current tag. Here the tag matches and the request sends a hash, but the principal
 * has no authorization hash, so the filter must not short-circuit. Result stays null and the next
 * delegate runs.
 */
using System.Security.Claims;
using CalvaDor.Caching.DataVersion;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Routing;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Model.Users;
using Octopus.Core.Resources;

namespace Octopus.Tests.Server;

public class DataVersionCachedResourceFilterTests
{
    [Fact]
    public async Task Cache_headers_from_a_principal_without_an_authorization_hash_get_a_full_response()
    {
        var tagProvider = Substitute.For<IDataVersionTagProvider>();
        tagProvider.GetDataVersionTag().Returns("v1");
        // The substitute implements both ClaimsPrincipal and the internal principal interface, so
        // the filter can cast the request's user and read a null AuthorizationHash.
        var principal = Substitute.For<ClaimsPrincipal, IOctopusPrincipalInternal>();
        ((IOctopusPrincipalInternal)principal).AuthorizationHash.Returns((string)null!);
        var httpContext = new DefaultHttpContext { User = principal };
        httpContext.Request.Headers[ApiConstants.OctopusDataVersionHeaderName] = "v1";
        httpContext.Request.Headers[ApiConstants.OctopusAuthorizationHashHeaderName] = "hash";
        var context = new ResourceExecutingContext(new ActionContext(httpContext, new RouteData(), new ActionDescriptor()), [], []);
        var filter = new DataVersionCachedResourceFilter(Substitute.For<ISpacesCache>(), new Lazy<IDataVersionTagProvider>(() => tagProvider), false);
        var nextCalled = false;

        // The next delegate only records that it was called; its null context is never read by the
        // assertions.
        await filter.OnResourceExecutionAsync(context, () => { nextCalled = true; return Task.FromResult<ResourceExecutedContext>(null!); });

        Assert.Null(context.Result);
        Assert.True(nextCalled);
    }
}
