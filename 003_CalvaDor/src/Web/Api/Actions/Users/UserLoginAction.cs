/*
 * Logs a user in: it binds the login command, asks the invalid-login tracker whether to allow the
 * attempt, and then tries each enabled basic authentication provider in priority order until one
 * accepts the credentials. A successful result still fails when the user is missing, inactive or a
 * service account. Otherwise it answers with the mapped user and auth cookies. Once provider
 * results exist, each path records exactly one failure or success with the tracker.
 */
using System;
using System.Linq;
using System.Threading;
using System.Collections.Generic;
using Nancy;
using Nancy.Cookies;
using Octopus.Core.Resources;
using Octopus.CoreUtilities;
using CalvaDor.Extensibility.Authentication.Extensions;
using CalvaDor.Extensibility.Authentication.HostServices;
using CalvaDor.Extensibility.Authentication.Resources;
using CalvaDor.Extensibility.Authentication.Storage.User;
using CalvaDor.Extensibility.Extensions.Infrastructure.Web.Api;
using CalvaDor.Extensibility.HostServices.Web;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Infrastructure.Authentication;
using Octopus.Time;

namespace CalvaDor.Web.Api.Actions.Users
{
    public class UserLoginAction : CustomActionResponder<UserLoginAction>
    {
        private readonly IAuthCookieService authCookieService;
        private readonly IInvalidLoginTracker loginTracker;
        private readonly ISleep sleep;
        private readonly IUserMapper userMapper;
        private readonly IEnumerable<IDoesBasicAuthentication> basicAuthenticators;

        public UserLoginAction(
            IAuthCookieService authCookieService,
            IInvalidLoginTracker loginTracker,
            ISleep sleep,
            IUserMapper userMapper,
            IEnumerable<IDoesBasicAuthentication> basicAuthenticators)
        {
            this.authCookieService = authCookieService;
            this.loginTracker = loginTracker;
            this.sleep = sleep;
            this.userMapper = userMapper;
            this.basicAuthenticators = basicAuthenticators;
        }

        protected override Permission ActionLevelPermission => Permission.None;

        protected override Response Execute()
        {
            var body = BindAndValidate<LoginCommand>();
            // BindAndValidate yields an optional value, and an empty one means no body could be
            // bound.
            if (body.None())
            {
                return ErrorResponse.BadRequest("No request body was supplied.");
            }

            var command = body.Value;

            if (!ModelValidationResult.IsValid)
                return ErrorResponse.BadRequest(ModelValidationResult);

            var userName = command.Username;
            var ipAddress = Request.UserHostAddress;
            // The tracker is consulted before any provider is asked. LockAccount rejects without
            // recording anything, while SlowDown is kept to delay a later failure response.
            var loginAction = loginTracker.BeforeAttempt(userName, ipAddress);
            if (loginAction == InvalidLoginAction.LockAccount)
                return ErrorResponse.BadRequest("You have had too many failed login attempts in a short period of time. Please try again later.");

            var validationResults = new List<AuthenticationUserCreateResult>();

            // Lower Priority values go first and the loop stops at the first success. Results from
            // disabled providers are dropped, so if every provider is disabled the list stays
            // empty and the check below answers 400.
            foreach (var authenticator in basicAuthenticators.OrderBy(a => a.Priority))
            {
                // Each provider call gets its own one-minute token, disposed after that call.
                using (var cancellationSource = new CancellationTokenSource(TimeSpan.FromMinutes(1)))
                {
                    var result = authenticator.ValidateCredentials(userName, command.Password, cancellationSource.Token);
                    if (!result.ProviderIsDisabled)
                        validationResults.Add(result);

                    if (result.Succeeded)
                        break;
                }
            }

            if (!validationResults.Any())
            {
                return ErrorResponse.BadRequest("No providers enabled that support forms authentication");
            }

            var successResult = validationResults.FirstOrDefault(r => r.Succeeded);
            if (successResult == null)
            {
                loginTracker.RecordFailure(userName, ipAddress);
                if (loginAction == InvalidLoginAction.SlowDown)
                    sleep.For(1000);

                // All collected results failed here, so this takes the reason from the last
                // enabled provider tried: if A then B both reject, B's reason is returned.
                var failureResult = validationResults.Last(r => !r.Succeeded);

                return ErrorResponse.BadRequest(failureResult == null ? "Invalid username or password." : failureResult.FailureReason);
            }

            var user = successResult.User;
            // These rejections count as failed attempts but show only the generic message.
            if (user == null || !user.IsActive || user.IsService)
            {
                loginTracker.RecordFailure(userName, ipAddress);
                if (loginAction == InvalidLoginAction.SlowDown)
                    sleep.For(1000);

                return ErrorResponse.BadRequest("Invalid username or password.");
            }

            loginTracker.RecordSucess(userName, ipAddress);

            // RememberMe picks a persistent session over a temporary one. The request's scheme and
            // the client's secure-connection flag, which is null when State is absent, are passed
            // on, and the cookie options are converted to Nancy cookies.
            var cookies = authCookieService.CreateAuthCookies(
                    user.IdentificationToken,
                    command.RememberMe ? SessionExpiry.Persistent : SessionExpiry.Temporary,
                    Request.Url.IsSecure, command.State?.UsingSecureConnection)
                .Select(cookieOption => cookieOption.ConvertToNancyCookie())
                .ToArray();

            // The no-cache, no-store header keeps this response, which carries user data and sets
            // cookies, out of caches.
            return Response
                .AsOctopusJson(userMapper.MapToResource(user))
                .WithStatusCode(HttpStatusCode.OK)
                .WithCookies(cookies)
                .WithHeader("Cache-Control", "no-cache, no-store");
        }


    }
}
