/*
 * Installs an SSL certificate from a PKCS#12 file into the current user's certificate store and
 * records its thumbprint against an address and port in the listen-prefix configuration.
 * AddOptions binds the certificate file and password options to fields, so command-line parsing
 * must happen before RegisterSsl reads them. RegisterSsl validates its inputs, loads the
 * certificate, adds it to the store only when no certificate with the same thumbprint is there,
 * then updates the listen prefixes.
 */
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Octopus.Core.Certificates;
using Octopus.Core.Configuration;
using Octopus.Shared;
using Octopus.Shared.Internals.Options;
using Octopus.Shared.Util;
using Serilog;

namespace Octopus.Core.WebPortal
{
    public class LinuxRegisterHttpSsl : RegisterHttpSslBase
    {
        readonly ILogger logger;
        readonly IOctopusFileSystem fileSystem;
        /// <summary>
        /// Lazy defers resolving the writable configuration until RegisterSsl reaches the prefix
        /// update, after validation and the store change have succeeded.
        /// </summary>
        readonly Lazy<IWritableListenPrefixesCertificateConfiguration> listenPrefixesConfiguration;

        string? certificateFile;
        string? certificatePassword;

        public LinuxRegisterHttpSsl(ILogger logger, IOctopusFileSystem fileSystem, Lazy<IWritableListenPrefixesCertificateConfiguration> listenPrefixesConfiguration)
        {
            this.logger = logger;
            this.fileSystem = fileSystem;
            this.listenPrefixesConfiguration = listenPrefixesConfiguration;
        }

        public override string[] SupportedStores => new[] { StoreNameMy, StoreNameRoot };
        public override StoreLocation StoreLocation => StoreLocation.CurrentUser;
        public override string DefaultStoreName => StoreNameMy;

        public override void AddOptions(OptionSet options)
        {
            options.Add("certificate-file=", "The file path of the SSL certificate.", v => certificateFile = v, password: false);
            options.Add("certificate-password=", "The password for the SSL certificate.", v => certificatePassword = v, password: true);
        }

        public override void RegisterSsl(string ipAddress, string port, string storeName, CertificateValidation validationOption)
        {
            ValidatePort(port);
            ValidateAddress(ipAddress);
            ValidateStoreName(storeName);
            // Validation fails early with a ControlledFailureException when the file is missing or
            // unreadable, before anything is written to the store.
            ValidateCertificateFile(certificateFile, certificatePassword);

            // A blank store name falls back to "My", after ValidateStoreName has run on the value
            // as given.
            if (string.IsNullOrWhiteSpace(storeName)) storeName = DefaultStoreName;

            logger.Information("Installing certificate from {CertificateFile} to {StoreLocation}.{StoreName}", certificateFile, StoreLocation, storeName);

            // The certificate is loaded a second time here; the copy loaded during validation is
            // discarded.
            var cert = LoadCertificate(certificateFile, certificatePassword);

            logger.Information("Adding SSL certificate with thumbprint {Thumbprint} on {IpAddress}:{Port}.", cert.Thumbprint, ipAddress, port);

            X509Store? store = null;
            try
            {
                store = new X509Store(storeName, StoreLocation);
                store.Open(OpenFlags.ReadWrite);
                // validOnly is false, so a certificate already in the store counts as present even
                // if it would not validate, and running the command again adds no duplicate.
                var existing = store.Certificates.Find(X509FindType.FindByThumbprint, cert.Thumbprint, false);
                if (existing.Count == 0)
                {
                    store.Add(cert);
                    logger.Information("Successfully registered SSL certificate.");
                }
                else
                {
                    logger.Information("Certificate already in {StoreLocation}.{StoreName}", StoreLocation, storeName);
                }
            }
            finally
            {
                // The store is closed even when opening, finding or adding throws; store is null
                // only if the X509Store constructor itself threw.
                store?.Close();
            }
            
            UpdateListenPrefixesInServerConfiguration(ipAddress, port, listenPrefixesConfiguration.Value, cert.Thumbprint, logger);

            logger.Information("Successfully registered SSL certificate.");
        }

        void ValidateCertificateFile(string? filePath, string? password)
        {
            if (string.IsNullOrEmpty(filePath))
                throw new ControlledFailureException("Please specify the certificate file via the --certificate-file argument");

            if (!fileSystem.FileExists(filePath))
                throw new ControlledFailureException($"Cannot find certificate '{filePath}'");

            try
            {
                LoadCertificate(filePath, password);
            }
            catch (Exception ex)
            {
                throw new ControlledFailureException("Cannot read certificate file", ex);
            }
        }

        X509Certificate2 LoadCertificate(string? filePath, string? password)
        {
            // We can't use X509Certificate2Collection.Import because that sole method will
            // load all certificates in the file, including all the chained ones, we only want the first one.
            // We also can't use X509Certificate2's constructors because those are really ambiguous resulting
            // in obsolete warnings due to the ambiguous security around certain parameters on X509Certificate2's constructors.
            var loaderFlags = OperatingSystem.IsMacOS() ? X509KeyStorageFlags.PersistKeySet : 0;

            return X509CertificateLoader.LoadPkcs12FromFile(filePath, password, loaderFlags);
        }
    }
}
