/*
 * Lets the signed-in user mark or unmark an item as a favorite in their UserPreferences document,
 * which is loaded or created through the session.
 */
using System.Threading;
using System.Web.Mvc;
using Octopus.Core.Model;
using Octopus.Portal.Application;
using Octopus.Portal.Application.Authentication;
using Raven.Client;

namespace Octopus.Portal.Areas.Api.Controllers
{
    [JsonErrors]
    [OctopusAuthorize]
    public class PreferencesController : OctopusController
    {
        readonly IDocumentSession session;

        public PreferencesController(IDocumentSession session)
        {
            this.session = session;
        }

        [HttpPost]
        public JsonNetResult ToggleFavorite(string id, bool favorite)
        {
            Thread.Sleep(500);
            var prefs = GetPreferences();
            if (favorite)
                prefs.Favorites.Add(id);
            else
                prefs.Favorites.Remove(id);
            return JsonNetSuccess();
        }

        /// <summary>
        /// Finds the preferences document whose id is derived from the current principal. When none
        /// exists, a new one is stored under that id, so callers never get null.
        /// </summary>
        UserPreferences GetPreferences()
        {
            var prefsId = UserPreferences.GetPreferenceId(OctopusPrincipal.Id);
            var prefs = session.Load<UserPreferences>(prefsId);
            if (prefs == null)
            {
                prefs = new UserPreferences();
                session.Store(prefs, prefsId);
            }
            return prefs;
        }
    }
}
