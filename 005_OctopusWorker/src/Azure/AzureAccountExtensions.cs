/*
 * Builds Azure Service Management clients for an AzureAccount. Credentials turns the account's
 * stored certificate and subscription number into certificate credentials, and each Create method
 * wraps those credentials in a compute, storage or web-site management client. A non-blank
 * ServiceManagementEndpointBaseUri replaces the client's default endpoint; otherwise the library
 * default is used.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Azure;
using Microsoft.WindowsAzure.Management.Compute;
using Microsoft.WindowsAzure.Management.Storage;
using Microsoft.WindowsAzure.Management.WebSites;
using Octopus.Core.Model.Environments.Accounts;
using Octopus.Shared.Security.Certificates;

namespace Octopus.Worker.Azure
{
    public static class AzureAccountExtensions
    {
        /// <summary>
        /// Loads the certificate again on every call, and each Create method below calls this, so
        /// every client gets its own credentials object.
        /// </summary>
        public static CertificateCloudCredentials Credentials(this AzureAccount account)
        {
            var certificate = CertificateEncoder.FromBase64String(account.CertificateThumbprint, account.CertificateBytes, StoreName.My);
            return new CertificateCloudCredentials(account.SubscriptionNumber, certificate);
        }

        public static ComputeManagementClient CreateComputeManagementClient(this AzureAccount account)
        {
            // Whitespace-only values count as unset here, so they fall back to the default
            // endpoint rather than reaching new Uri.
            if (!string.IsNullOrWhiteSpace(account.ServiceManagementEndpointBaseUri))
                return new ComputeManagementClient(account.Credentials(), new Uri(account.ServiceManagementEndpointBaseUri));

            return new ComputeManagementClient(account.Credentials());
        }

        public static StorageManagementClient CreateStorageManagementClient(this AzureAccount account)
        {
            if (!string.IsNullOrWhiteSpace(account.ServiceManagementEndpointBaseUri))
                return new StorageManagementClient(account.Credentials(), new Uri(account.ServiceManagementEndpointBaseUri));

            return new StorageManagementClient(account.Credentials());
        }

        public static WebSiteManagementClient CreateWebSiteManagementClient(this AzureAccount account)
        {
            if (!string.IsNullOrWhiteSpace(account.ServiceManagementEndpointBaseUri))
                return new WebSiteManagementClient(account.Credentials(), new Uri(account.ServiceManagementEndpointBaseUri));

            return new WebSiteManagementClient(account.Credentials());
        }
    }
}
