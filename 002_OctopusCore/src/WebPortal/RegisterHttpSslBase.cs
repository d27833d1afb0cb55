/*
 * Validates the address, port and certificate store name given for an HTTPS binding, and records
 * the chosen certificate thumbprint against a matching listen prefix. Subclasses supply the store
 * location, the supported store names and the RegisterSsl steps. The protected Validate helpers
 * throw ControlledFailureException on bad input, so a subclass can call them before it changes
 * anything. UpdateListenPrefixesInServerConfiguration then writes the thumbprint back through the
 * writable configuration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Octopus.Core.Certificates;
using Octopus.Core.Configuration;
using Octopus.Shared;
using Octopus.Shared.Internals.Options;
using Octopus.Shared.Util;
using Org.BouncyCastle.Utilities.Net;
using Serilog;

namespace Octopus.Core.WebPortal
{
    public abstract class RegisterHttpSslBase : IRegisterHttpSsl
    {
        /// <summary>
        /// These are plain strings, not StoreName values, because StoreName has no WebHosting
        /// member.
        /// </summary>
        protected const string StoreNameMy = "My";
        protected const string StoreNameHosting = "WebHosting";
        protected const string StoreNameRoot = "Root";
        protected const string StoreNameCA = "CertificateAuthority";

        //Must be in order of preference
        public abstract string[] SupportedStores { get; }

        public abstract StoreLocation StoreLocation { get; }

        public abstract string DefaultStoreName { get; }

        public abstract void AddOptions(OptionSet options);

        public abstract void RegisterSsl(string address, string port, string storeName, CertificateValidation validationOption);

        protected void ValidateAddress(string address)
        {
            // Only literal IPv4 or IPv6 addresses pass BouncyCastle's checks, so a host name is
            // rejected.
            if (!IPAddress.IsValidIPv4(address) && !IPAddress.IsValidIPv6(address))
            {
                throw new ControlledFailureException("The listen address provided was not a valid IPv4 or IPv6 address.");
            }
        }

        protected void ValidatePort(string portNumber)
        {
            if (!int.TryParse(portNumber, out var port))
            {
                throw new ControlledFailureException("The port provided was not able to be parsed as an integer. Please provide a value such as 443.");
            }

            // The range check runs after parsing, so "70000" parses but fails here, while 0 and
            // 65535 both pass.
            if (port < 0 || port > 65535)
            {
                throw new ControlledFailureException("The port provided was not a valid port number. Please provide a value between 0 and 65535.");
            }
        }

        protected void ValidateStoreName(string certificateStoreName)
        {
            // Matching ignores case, so "my" is accepted where SupportedStores lists "My".
            if (!SupportedStores.Contains(certificateStoreName, StringComparer.OrdinalIgnoreCase))
            {
                throw new ControlledFailureException($"Only the {SupportedStores.ReadableJoin("and")} {StoreLocation} certificate stores are supported.");
            }
        }

        protected void UpdateListenPrefixesInServerConfiguration(string ipAddress, string port, IWritableListenPrefixesCertificateConfiguration listenPrefixesConfiguration, string certificateThumbprint, ILogger logger)
        {
            var listenPrefixes = listenPrefixesConfiguration.ListenPrefixes;
            // An entry matches only when both its IP address and its port are equal as exact
            // ordinal strings, so "443" and "0443" count as different prefixes.
            var listenPrefixConfiguration = listenPrefixes.FirstOrDefault(x => x.IpAddress == ipAddress && x.Port == port);

            if (listenPrefixConfiguration == null)
            {
                // When nothing matches, the current entries are copied into a list, the new entry
                // is appended at the end, and a new array replaces the old one.
                var listenPrefixesList = new List<ListenPrefixCertificateConfiguration>(listenPrefixes);
                var newPrefixConfigToAdd = new ListenPrefixCertificateConfiguration
                {
                    IpAddress = ipAddress,
                    Port = port,
                    Thumbprint = certificateThumbprint
                };
                logger.Information("Adding new cert: {ListenPrefixCertificateConfiguration}", newPrefixConfigToAdd);
                listenPrefixesList.Add(newPrefixConfigToAdd);
                listenPrefixes = listenPrefixesList.ToArray();
            }
            else
            {
                // A match is changed in place, so the same array still holds the updated entry.
                listenPrefixConfiguration.Thumbprint = certificateThumbprint;
                logger.Information("Updating thumbprint on {ListenPrefix}", listenPrefixConfiguration);
            }

            // This is called in both branches, so an in-place thumbprint change is passed to the
            // configuration as well, not only a newly added entry.
            listenPrefixesConfiguration.SetListenPrefixes(listenPrefixes);
            var existingPrefixesString = string.Join(" ", listenPrefixes.Select(x => x.ToString()));
            logger.Information("Listen Prefixes after: {ListenPrefixes}", existingPrefixesString);
        }
    }
}
