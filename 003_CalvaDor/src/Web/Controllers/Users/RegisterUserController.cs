/*
 * Registers a new user and signs them in within the same request. The command runs inside a
 * system-scoped unit of work, and the token and expiry it returns become session cookies. Caching
 * is then disabled, and the new user is returned with its Self link as the location.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Users.MessageContracts;
using Octopus.Core.Infrastructure.UnitsOfWork;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.Web.Infrastructure.Authentication;

namespace CalvaDor.Web.Controllers.Users;

public class RegisterUserController : SystemScopedApiController
{
    readonly IMediator mediator;
    readonly ISystemScopedUnitOfWorkExecutorProvider unitOfWorkExecutorProvider;
    readonly IUserSessionService userSessionService;

    public RegisterUserController(
        IUserSessionService userSessionService,
        IMediator mediator, ISystemScopedUnitOfWorkExecutorProvider unitOfWorkExecutorProvider)
    {
        this.userSessionService = userSessionService;
        this.mediator = mediator;
        this.unitOfWorkExecutorProvider = unitOfWorkExecutorProvider;
    }

    /// <summary>
    /// AllowAnonymous lets callers with no authenticated identity reach this action, because the
    /// user being registered does not exist yet.
    /// </summary>
    [AllowAnonymous]
    [HttpPost("users/register")]
    public async Task<CreatedResult<Core.Resources.UserResource>> RegisterUser(RegisterUserCommand command, CancellationToken cancellationToken)
    {
        var response = await HandleRegisterUser(command, cancellationToken);
        // Cookies are built only after HandleRegisterUser completes, since they need the token and
        // expiry from its response.
        await userSessionService.CreateAndApplyAuthCookies(
            HttpContext,
            response.IdentificationToken,
            response.Expiry,
            Request.IsHttps,
            cancellationToken);
        // The response carries the session cookies, so no cache may keep it.
        Response.Headers.CacheControl = "no-cache, no-store";
        return Created(Url.Content(response.User.Links["Self"].ToString()), response.User);
    }

    async Task<RegisterUserResponse> HandleRegisterUser(RegisterUserCommand command, CancellationToken cancellationToken)
    {
        RegisterUserResponse? response = null;
        // The executor hands the delegate an IMediator of its own. Because the delegate returns no
        // value, the result escapes through the captured response variable.
        await unitOfWorkExecutorProvider.GetExecutor().Execute<IMediator>(async (handler, ct) => 
        { 
            response = await handler.Do(command, ct);
        }, cancellationToken, nameof(HandleRegisterUser));

        // The null-forgiving operator relies on the delegate having assigned response by the time
        // Execute's task completes.
        return response!;
    }
}
