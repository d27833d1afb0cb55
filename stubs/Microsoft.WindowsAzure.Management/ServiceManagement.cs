// Stand-in for the classic Azure Service Management client libraries (outside code that no registry here serves): written from this program's calls.
// The classic (management-certificate) Azure API is not reached from here: this is a plain stand-in
// that lets the code run. Each request fails with an exception that says so, which the health
// checks of the cloud-service and web-app targets report as a failed check.
using System.Net;
using System.Security.Cryptography.X509Certificates;

namespace Microsoft.Azure
{
    /// <summary>A subscription id with the management certificate that authenticates it.</summary>
    public class CertificateCloudCredentials
    {
        public CertificateCloudCredentials(string subscriptionId, X509Certificate2 managementCertificate)
        {
            SubscriptionId = subscriptionId;
            ManagementCertificate = managementCertificate;
        }

        public string SubscriptionId { get; }
        public X509Certificate2 ManagementCertificate { get; }
    }
}

namespace Microsoft.WindowsAzure.Management
{
    static class ServiceManagement
    {
        public const string ApiVersion = "2015-04-01";

        public static Exception Unavailable(Microsoft.Azure.CertificateCloudCredentials credentials) =>
            new InvalidOperationException($"The classic Azure Service Management API (management certificates) cannot be reached for subscription '{credentials.SubscriptionId}': this build carries no client for it. Azure Service Principal accounts are the supported way to authenticate.");
    }
}

namespace Microsoft.WindowsAzure.Management.Compute
{
    using Microsoft.Azure;
    using Microsoft.WindowsAzure.Management;

    public class ComputeManagementClient : IDisposable
    {
        /// <summary>
        /// The baseUri argument is ignored here, while the real client sends its requests to that
        /// address when one is given.
        /// </summary>
        public ComputeManagementClient(CertificateCloudCredentials credentials, Uri? baseUri = null)
        {
            HostedServices = new HostedServiceOperations(credentials);
        }

        public string ApiVersion => ServiceManagement.ApiVersion;

        public HostedServiceOperations HostedServices { get; }

        /// <summary>
        /// Does nothing: this stub holds no HTTP connection to release, unlike the real client,
        /// which disposes the one it sends requests through.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class HostedServiceOperations
    {
        readonly CertificateCloudCredentials credentials;

        internal HostedServiceOperations(CertificateCloudCredentials credentials) => this.credentials = credentials;

        /// <summary>
        /// The service name is ignored and no request is made: the real client asks the classic API
        /// for the hosted service and returns its status.
        /// </summary>
        public HostedServiceGetResponse Get(string serviceName) => throw ServiceManagement.Unavailable(credentials);
    }

    public class HostedServiceGetResponse
    {
        public HttpStatusCode StatusCode { get; set; }
    }
}

namespace Microsoft.WindowsAzure.Management.Storage
{
    using Microsoft.Azure;

    public class StorageManagementClient : IDisposable
    {
        public StorageManagementClient(CertificateCloudCredentials credentials, Uri? baseUri = null)
        {
        }

        public void Dispose()
        {
        }
    }
}

namespace Microsoft.WindowsAzure.Management.WebSites
{
    using Microsoft.Azure;
    using Microsoft.WindowsAzure.Management;
    using Microsoft.WindowsAzure.Management.WebSites.Models;

    public class WebSiteManagementClient : IDisposable
    {
        public WebSiteManagementClient(CertificateCloudCredentials credentials, Uri? baseUri = null)
        {
            WebSites = new WebSiteOperations(credentials);
        }

        public string ApiVersion => ServiceManagement.ApiVersion;

        public WebSiteOperations WebSites { get; }

        public void Dispose()
        {
        }
    }

    public class WebSiteOperations
    {
        readonly CertificateCloudCredentials credentials;

        internal WebSiteOperations(CertificateCloudCredentials credentials) => this.credentials = credentials;

        /// <summary>
        /// All three arguments are ignored, whereas the real call fetches the named site from its
        /// web space.
        /// </summary>
        public WebSiteGetResponse Get(string webSpaceName, string webSiteName, WebSiteGetParameters parameters) => throw ServiceManagement.Unavailable(credentials);
    }
}

namespace Microsoft.WindowsAzure.Management.WebSites.Models
{
    public class WebSiteGetParameters
    {
        public List<string> PropertiesToInclude { get; set; } = new();
    }

    public class WebSite
    {
        public string? Name { get; set; }
    }

    public class WebSiteGetResponse
    {
        public HttpStatusCode StatusCode { get; set; }
        public WebSite? WebSite { get; set; }
    }
}
