/*
 * Saves the license choice as one document under the fixed id "license/current". The free version
 * removes that document, and a license key replaces it. An administrator check comes first, and a
 * single SaveChanges ends the call.
 */
using Octopus.Core.Model;
using Octopus.Portal.Application.Authentication;
using Raven.Client;

namespace Octopus.Portal.Areas.Configuration.Models.Licenses
{
    public class SaveLicenseCommand : ISaveLicenseCommand
    {
        readonly IDocumentSession session;

        public SaveLicenseCommand(IDocumentSession session)
        {
            this.session = session;
        }

        public void Execute(EditLicensePostModel model)
        {
            // This check comes before any load, delete or store in the session.
            OctopusPrincipal.Current.VerifyIsOctopusAdministrator();

            if (model.UseFreeVersion)
            {
               // A missing document gives null, which is checked before Delete, so choosing the
               // free version twice in a row is harmless.
               var license = session.Load<License>("license/current");
               if (license != null)
                   session.Delete(license);
            }
            else
            {
                var license = new License(model.LicenseText);
                // Each new License uses the same fixed id, so only one current license is kept.
                session.Store(license, "license/current");
            }

            session.SaveChanges();
        }
    }
}
