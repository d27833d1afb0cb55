/*
 * Lets administrators view and regenerate the portal's two stored certificates. Index loads both
 * documents by their fixed ids into a list model. GenerateNew is a token-checked POST that matches
 * the posted id against those ids, ignoring case. It creates a fresh certificate with that
 * certificate's own subject name, stores it base64-encoded on the loaded document, and flashes a
 * message before redirecting back to Index.
 */
using System;
using System.Web.Mvc;
using Octopus.Core.Model.Security;
using Octopus.Portal.Application;
using Octopus.Portal.Application.Authentication;
using Octopus.Portal.Areas.Configuration.Models.Certificates;
using Octopus.Portal.Application.Extensions;
using Octopus.Shared.Security;
using Raven.Client;
using System.Security.Cryptography.X509Certificates;
namespace Octopus.Portal.Areas.Configuration.Controllers
{
    [OctopusAuthorize(RestrictToAdministratorsOnly = true)]
    public class CertificatesController : OctopusController
    {
        readonly IDocumentSession session;
        readonly ICertificateGenerator certificateGenerator;

        public CertificatesController(IDocumentSession session, ICertificateGenerator certificateGenerator)
        {
            this.session = session;
            this.certificateGenerator = certificateGenerator;
        }

        public ActionResult Index()
        {
            var singleton = session.Load<Certificate>(Certificate.SingletonId);
            var localMachine = session.Load<Certificate>(Certificate.AzureId);
            var model = CertificateListModel.CreateFrom(singleton, localMachine);
            return View(model);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult GenerateNew(string id)
        {
            // Ids are compared ignoring case, so any casing of either id selects it.
            if (string.Equals(id, Certificate.AzureId, StringComparison.OrdinalIgnoreCase))
            {
                var newCert = certificateGenerator.GenerateNew("cn=BraleLor");
                var cert = session.Load<Certificate>(Certificate.AzureId);
                // Only the encoded certificate field of the loaded document is replaced.
                cert.CertificateBase64Encoded = CertificateEncoder.ToBase64String(newCert);
                TempData.FlashWarning("The new certificate has been generated.");
            }
            else if(string.Equals(id, Certificate.SingletonId, StringComparison.OrdinalIgnoreCase))
            {
                var newCert = certificateGenerator.GenerateNew("cn=Octopus Portal");
                var cert = session.Load<Certificate>(Certificate.SingletonId);
                cert.CertificateBase64Encoded = CertificateEncoder.ToBase64String(newCert);
                TempData.FlashWarning("The new certificate has been generated.");
            }
            else
            {
                // Any other id, including null, changes nothing and only flashes an error.
                TempData.FlashError("An error occurred: an unrecognized certificate was requested.");
            }

            // Every path ends in a redirect, so the page shown after a POST is always the reloaded
            // Index.
            return RedirectToAction("Index");
        }
    }
}
