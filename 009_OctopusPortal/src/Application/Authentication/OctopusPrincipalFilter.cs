/*
 * Resolves who is making each request and sets HttpContext.User to the matching portal principal
 * before the action runs. EstablishUserIdentity picks a login from one of three sources, checked
 * in order: the API key header, a Windows identity, or an issued token. OnAuthorization then looks
 * the user up in the document session. It creates a record for an unknown Windows user, and adds
 * that user to the administrators group when no active user exists yet. Missing or inactive users
 * are blocked by revoking their token and then redirecting or returning 401. The token issuer is
 * created lazily unless one has been assigned.
 */
using System;
using System.Linq;
using System.Security.Principal;
using System.Web;
using System.Web.Mvc;
using Octopus.Core.Model;
using Octopus.Portal.Controllers;
using Octopus.Portal.Application.Extensions;
using Raven.Client;
using Raven.Client.Linq;
using Octopus.Core.Model.Security;

namespace Octopus.Portal.Application.Authentication
{
    public class OctopusPrincipalFilter : ActionFilterAttribute, IAuthorizationFilter
    {
        IAuthenticationTokenIssuer tokenIssuer;

        public IAuthenticationTokenIssuer TokenIssuer
        {
            // Creates the default issuer on first use; an issuer assigned through the setter
            // before that is used instead.
            get { return tokenIssuer ?? (tokenIssuer = new AuthenticationTokenIssuer()); }
            set { tokenIssuer = value; }
        }

        public void OnAuthorization(AuthorizationContext filterContext)
        {
            // A request that already carries a portal principal skips every lookup below.
            var principal = filterContext.HttpContext.User as OctopusPrincipal;
            if (principal != null)
            {
                return;
            }

            var login = EstablishUserIdentity(filterContext);

            // With no API key, Windows name or token, the request goes on with its existing user
            // unchanged.
            if (login == null) return;

            var session = DependencyResolver.Current.GetService<IDocumentSession>();
            var principals = DependencyResolver.Current.GetService<IActiveUserPrincipals>();

            // API logins match the header value against ApiKey, while Windows and token logins
            // match on Username.
            var user = login.Mode == AuthenticationMode.OctopusApi
                ? session.Query<User>().FirstOrDefault(u => u.ApiKey == login.Username)
                : session.Query<User>().FirstOrDefault(u => u.Username == login.Username);
            if (user == null && login.Mode == AuthenticationMode.WindowsAuthentication)
            {
                // This is checked before the new user is stored, because once saved that active
                // user would itself make the count nonzero.
                var shouldBeGrantedAdminPrivilege = !HasActiveUsers(session);

                user = new User(login.Username);
                user.IsActive = true;
                session.Store(user);
                session.SaveChanges();

                // Only a Windows user created while no active user exists joins the administrators
                // group, in a second save after the user itself is stored.
                if (shouldBeGrantedAdminPrivilege)
                {
                    var adminGroup = session.Load<Group>(Group.OctopusAdministratorsGroupId);
                    adminGroup.Users.Add(user.Id);
                    session.SaveChanges();
                }
            }

            if (user == null || !user.IsActive)
            {
                // For AccountsController this branch is skipped and the code falls through;
                // elsewhere, setting filterContext.Result stops the action from running.
                if (filterContext.Controller is AccountsController == false)
                {
                    RevokeTheirAuthenticationToken(filterContext.HttpContext);
                    FlashAndRedirectDisabledAccount(filterContext);
                    return;
                }
            }

            if (null == user)
                return;
            
            filterContext.HttpContext.User = principals.GetPrincipal(session, user, login.Mode);

        }

      RequestUserIdentity EstablishUserIdentity(AuthorizationContext filterContext)
        {
            string apiKeyHeader = filterContext.HttpContext.Request.Headers.Get(Areas.Api.ApiConstants.ApiHttpHeaderName);
          // The header is checked first, so a request with an API key is treated as an API login
          // even if Windows or token credentials are also present.
          if (!String.IsNullOrWhiteSpace(apiKeyHeader))
          {
            return new RequestUserIdentity(apiKeyHeader, AuthenticationMode.OctopusApi);
          }

          var windowsIdentity = filterContext.HttpContext.User.Identity as WindowsIdentity;
            if (windowsIdentity != null && windowsIdentity.IsAnonymous == false && !string.IsNullOrWhiteSpace(windowsIdentity.Name))
            {
                var canonicalizedName = CanonicalizeUsername(windowsIdentity.Name);
                return new RequestUserIdentity(canonicalizedName, AuthenticationMode.WindowsAuthentication);
            }

            var username = TokenIssuer.GetUsernameFromToken(filterContext.HttpContext);
            if (!string.IsNullOrWhiteSpace(username))
            {
                return new RequestUserIdentity(username, AuthenticationMode.TokenBased);
            }

            return null;
        }

        string CanonicalizeUsername(string name)
        {
            // Drops any domain prefix and lowercases the rest, e.g. "CORP\Admin" becomes "admin";
            // a name with no backslash is only lowercased.
            var split = name.Split(new[] {'\\'});
            if (split.Length > 1)
                name = split.Last();

            return name.ToLowerInvariant();
        }

        static void FlashAndRedirectDisabledAccount(AuthorizationContext filterContext)
        {
            // Only the media type before any ';' is compared, so "application/json; charset=utf-8"
            // gets a 401, while form posts and page requests get the flash message and a redirect
            // to the login action.
            if ((filterContext.HttpContext.Request.ContentType ?? "").Split(';')[0].Trim().Equals("application/json", StringComparison.OrdinalIgnoreCase))
            {
                filterContext.Result = new HttpUnauthorizedResult("Your API key is invalid.");
            }
            else
            {
                var url = new UrlHelper(filterContext.RequestContext);
                filterContext.Controller.TempData.FlashWarning("Your account has been disabled. Please contact your Octopus administrator for more information.");
                filterContext.Result = new RedirectResult(url.Action("Login", "Accounts", new { area = "" }));
            }
        }

        void RevokeTheirAuthenticationToken(HttpContextBase context)
        {
            TokenIssuer.Revoke(context);
        }

        bool HasActiveUsers(IDocumentSession session)
        {
            // Counts User documents with IsActive set through a session query.
            var numActive = session.Query<User>().Count(u => u.IsActive);
            return numActive > 0;   
        }
    }
}
