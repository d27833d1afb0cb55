/*
 * Registers an ACME account with an email address and a terms-of-service flag, and authorizes a
 * DNS name to obtain an X509Certificate2; Authorize takes an AcmeContext, the type that Register
 * returns.
 */
using System.Security.Cryptography.X509Certificates;
using Certes;
using NodaTime;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace CalvaDor.Orchestration.ServerTasks.LetsEncrypt
{
    public interface ILetsEncryptWrapper
    {
        AcmeContext Register(ITaskLog registerTaskLog, string registrationEmailAddress, bool acceptLetsEncryptTermsOfService);
        X509Certificate2 Authorize(AcmeContext context, ITaskLog authorizeTaskLog, string dnsName);
    }
}
