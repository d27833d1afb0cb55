/*
 * Tests the login controller's response headers and the session service's antiforgery rule for
 * cookie-authenticated PATCH requests, using substitutes and a bare DefaultHttpContext in place of
 * a live request.
 */
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Orchestration.Logging;
using CalvaDor.Web.Controllers.Users;
using CalvaDor.Web.Infrastructure.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Users.MessageContracts;
using Octopus.Core.Model.Users;
using Octopus.Data.Model.User;
using Octopus.Core.Resources;

namespace Octopus.Tests.Server;

public class UserLoginTests
{
    [Fact]
    public async Task Login_response_that_carries_the_session_cookies_is_not_cacheable()
    {
        var mediator = Substitute.For<IMediator>();
        // Any login command gets a successful response, so the controller takes its success path,
        // where the session is set up.
        mediator.Do(Arg.Any<LoginUserCommand>(), Arg.Any<CancellationToken>())
            .Returns(new LoginUserResponse(new UserResource(), TimeSpan.FromDays(1), Guid.NewGuid()));
        var controller = new LoginUserController(mediator, Substitute.For<IUserSessionService>(), Substitute.For<IOriginalClientIpAddressRetriever>())
        {
            ControllerContext = new ControllerContext { HttpContext = new DefaultHttpContext() }
        };

        await controller.LoginUser(new LoginUserCommand("alice", "secret"), CancellationToken.None);

        Assert.Equal("no-cache, no-store", controller.Response.Headers.CacheControl.ToString());
        // Expires must be absent, so that Cache-Control alone governs caching.
        Assert.Empty(controller.Response.Headers.Expires.ToString());
    }

    [Fact]
    public void Patch_from_a_cookie_session_without_an_antiforgery_token_is_refused()
    {
        // All dependencies are null, so the test passes only if the decision for a PATCH without a
        // token is reached without touching them.
        var service = new UserSessionService(null!, null!, null!, null!, null!, null!);
        var request = new DefaultHttpContext().Request;
        request.Method = "PATCH";

        var result = service.ValidateAntiforgeryTokenIfRequired(request, Substitute.For<IUser>(), AuthenticationSourceDescriptor.AuthCookie);

        Assert.False(result.IsValidRequest);
    }
}
