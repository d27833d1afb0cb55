/*
 * Supplies the certificate-specific reset step for the shared master-key action base class:
 * DoReset replaces a certificate's content with the base64 form of LostMasterKeyDummyCertificate
 * and a fixed password, both wrapped as sensitive strings.
 */
using System;
using Octopus.Core.Features.MasterKey;
using Octopus.Core.Features.MasterKey.Actions;
using Octopus.Core.Model;
using Octopus.Core.Model.Events;
using Octopus.Data.Model;
using Serilog;

namespace CalvaDor.Commands.MasterKeyCommands.Actions
{
    public class CertificateMasterKeyAction : AbstractMasterKeyAction<Certificate, string>
    {
        public CertificateMasterKeyAction(IMasterKeyTransactionProvider transactionProvider, IRawEventStore eventStore, ILogger logger)
            : base(transactionProvider, eventStore, logger)
        {
        }

        protected override void DoReset(Certificate cert)
        {
            cert.ChangeCertificate(Convert.ToBase64String(LostMasterKeyDummyValues.LostMasterKeyDummyCertificate.Value).ToSensitiveString(), "Password01!".ToSensitiveString());
        }
    }
}
