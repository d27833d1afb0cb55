/*
 * Registers SSL for an address and port using a named certificate store. It exposes the store
 * location, the supported store names and the default one, and adds its command options to an
 * OptionSet.
 */
using System.Security.Cryptography.X509Certificates;
using Octopus.Core.Certificates;
using Octopus.Shared.Internals.Options;

namespace Octopus.Core.WebPortal
{
    public interface IRegisterHttpSsl
    {
        StoreLocation StoreLocation { get; }

        string[] SupportedStores { get; }
        string DefaultStoreName { get; }
        void AddOptions(OptionSet options);
        void RegisterSsl(string address, string port, string storeName, CertificateValidation validationOption);
    }
}
