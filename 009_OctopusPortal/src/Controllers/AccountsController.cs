/*
 * Handles sign-in, sign-out and registration against the document session. The first account can
 * register without an invitation, and every later account needs an unexpired invite code. Both
 * Login and Register check HasActiveUsers, so an empty system is always steered to registration. A
 * successful login or registration ends by issuing an authentication token through the token
 * issuer.
 */
using System.Linq;
using System.Web;
using System.Web.Mvc;
using Octopus.Core.Model;
using Octopus.Portal.Application;
using Octopus.Portal.Application.Authentication;
using Octopus.Portal.Application.Extensions;
using Octopus.Portal.ViewModels.Accounts;
using Raven.Client;
using Octopus.Shared.Time;

namespace Octopus.Portal.Controllers
{
    public class AccountsController : OctopusController
    {
        private readonly IDocumentSession session;
        private readonly IAuthenticator authenticator;
        private readonly IAuthenticationTokenIssuer tokenIssuer;
        private readonly ISleep sleep;

        public AccountsController(IDocumentSession session, IAuthenticator authenticator, IAuthenticationTokenIssuer tokenIssuer, ISleep sleep)
        {
            this.session = session;
            this.authenticator = authenticator;
            this.tokenIssuer = tokenIssuer;
            this.sleep = sleep;
        }

        public ActionResult Index()
        {
            return RedirectToAction("Login");
        }

        public ActionResult Login(string returnUrl = null)
        {
            // With no active users, nobody could sign in, so the first visitor is sent to create
            // an account.
            if (!this.HasActiveUsers())
                return RedirectToAction("Register");

            if (User.Identity.IsAuthenticated)
                return Redirect(string.IsNullOrWhiteSpace(returnUrl) || !Url.IsLocalUrl(returnUrl) ? "~/" : returnUrl);

            return View();
        }

        [ValidateAntiForgeryToken]
        [HttpPost]
        public ActionResult Login(LoginModel model)
        {
            if (authenticator.Authenticate(model.Username, model.Password))
            {
                tokenIssuer.IssueAuthenticationToken(HttpContext, model.Username, model.StayLoggedIn);
                return Redirect("~/");
            }

            // Each failed attempt pauses before responding, and the password is cleared so the
            // form does not echo it back.
            sleep.For(3000);
            ModelState.AddModelError("invalid", "The username or password was incorrect. Please try again.");
            model.Password = string.Empty;
            return View(model);
        }

        public ActionResult Logout()
        {
            tokenIssuer.Revoke(HttpContext);
            return Redirect("~/");
        }

        public ActionResult Register(string inviteCode)
        {
            if (User.Identity.IsAuthenticated)
                return RedirectToAction("Login");

            // A blank code is never valid, so once active users exist, registering without an
            // invitation is refused.
            if (this.HasActiveUsers() && !this.IsInviteCodeValid(inviteCode))
            {
                TempData.FlashError("The invitation code has expired.");
                return RedirectToAction("Login");
            }

            var model = new RegisterModel {InviteCode = inviteCode};

            // The only way to get here with a blank code is with no active users, so the form is
            // prefilled for the first administrator.
            if (string.IsNullOrWhiteSpace(inviteCode))
            {
                model.Username = "administrator";
                model.DisplayName = "Administrator";
            }

            return View(model);
        }

        [ValidateAntiForgeryToken]
        [HttpPost]
        public ActionResult Register(RegisterModel model)
        {
            // The GET check is repeated because the posted form can be submitted without going
            // through the GET action.
            if (!this.IsInviteCodeValid(model.InviteCode) && this.HasActiveUsers())
            {
                TempData.FlashError("The invitation code has expired.");
                return RedirectToAction("Login");
            }

            if (!ModelState.IsValid)
                return View(model);

            // Usernames are matched exactly through the session query, and only a match is
            // rejected, not an inactive owner.
            var user = session.Query<User>().FirstOrDefault(u => u.Username == model.Username);
            if (user != null)
            {
                ModelState.AddModelError("exists", "That username has been taken. Please use a different username.");
                return View(model);
            }

            // This must be evaluated before the new user is stored, or the new user would count as
            // an existing active user.
            var isFirstUser = !this.HasActiveUsers();

            user = new User(model.Username)
            {
                EmailAddress = model.EmailAddress,
                DisplayName = model.DisplayName,
                IsActive = true
            };
            user.SetPassword(model.Password);
            session.Store(user);

            session.SaveChanges();

            // Only the very first account joins the Octopus administrators group, in a second save
            // after the user itself is saved.
            if (isFirstUser)
            {
                var adminGroup = session.Load<Group>(Group.OctopusAdministratorsGroupId);
                adminGroup.Users.Add(user.Id);
                session.SaveChanges();
            }

            // A registration session is never persistent, because StayLoggedIn is passed as false.
            tokenIssuer.IssueAuthenticationToken(HttpContext, user.Username, false);
            return Redirect("~/");
        }

        public ActionResult WindowsAuthenticationRequired()
        {
            return View();
        }

        private bool HasActiveUsers()
        {
            // Inactive users are ignored, so a system with only deactivated accounts behaves like
            // an empty one.
            var activeUserCount = session.Query<User>().Where(u => u.IsActive).Count();
            return activeUserCount > 0;
        }

        private bool IsInviteCodeValid(string inviteCode)
        {
            if (string.IsNullOrWhiteSpace(inviteCode))
                return false;

            var invitation = session.Query<Invitation>().FirstOrDefault(i => i.InviteCode == inviteCode);
            // The code must both exist and not have expired at the current local time.
            return invitation != null && !invitation.HasExpired(System.DateTimeOffset.Now);
        }
    }
}
