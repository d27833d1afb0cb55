/*
 * Serves static files from the Content folder and exports a stored certificate as a downloadable
 * .cer file.
 */
using System.Linq;
using System.Web;
using System.Web.Mvc;
using Octopus.Core.Model.Security;
using Octopus.Portal.Application;
using Raven.Client;

namespace Octopus.Portal.Controllers
{
    public class ResourceController : OctopusController
    {
        private readonly IDocumentSession session;

        public ResourceController(IDocumentSession session)
        {
            this.session = session;
        }

        public ActionResult Index(string name, string mime)
        {
            // Runs of dots collapse repeatedly, for example "a...b" becomes "a..b" and then "a.b",
            // and colons become dots.
            while (name.Contains(".."))
                name = name.Replace("..", ".");
            name = name.Replace(":", ".");
            // Rooted names and names starting with a slash or backslash are rejected with 404
            // before any path is built.
            if (System.IO.Path.IsPathRooted(name) || name.StartsWith("/") || name.StartsWith("\\"))
                throw new HttpException(404, "Not found");
            var root = System.IO.Path.GetFullPath(Server.MapPath("~/"));
            if (!root.EndsWith("\\"))
                root += "\\";
            var fullPath = System.IO.Path.GetFullPath(System.IO.Path.Combine(root, name));
            // The resolved full path must sit under the application's Content folder, compared
            // case-insensitively, and the file must exist, otherwise 404.
            if (!fullPath.StartsWith(root + "Content\\", System.StringComparison.OrdinalIgnoreCase) || !System.IO.File.Exists(fullPath))
                throw new HttpException(404, "Not found");
            // The MIME type comes from the file's extension, and the mime parameter is not used.
            return File(fullPath, MimeMapping.GetMimeMapping(fullPath));
        }

        public ActionResult PublicCertificate()
        {
            // The certificate is loaded by the Certificate.AzureId document id, and only its
            // public part is exported in X.509 Cert format.
            Certificate serverCertificate = this.session.Load<Certificate>(Certificate.AzureId);
            var x509TentacleCertificate = serverCertificate.CreateX509Certificate();
            var certRawData = x509TentacleCertificate.Export(System.Security.Cryptography.X509Certificates.X509ContentType.Cert);
            return File(certRawData, "application/x-x509-ca-cert", "OctopusAzurePublicKey.cer");
        }
    }
}
