/*
 * Replaces the certificate records chosen on the command line with newly generated certificates in
 * one database transaction, then asks for a restart. The constructor adds option handlers that put
 * fixed certificate ids into a set while arguments are parsed, before Start runs. Start rejects
 * the Azure id and an empty set, then initializes the store, opens a transaction, and for each id
 * loads the record, swaps in a new key, logs both thumbprints and updates it. Storage, store
 * initializer and generator are Lazy, and their Value is only read after both checks pass.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Autofac;
using Nevermore;
using Octopus.Core.Model.Configuration;
using Octopus.Diagnostics;
using Octopus.Shared;
using Octopus.Shared.Configuration;
using Octopus.Shared.Security;
using Octopus.Shared.Startup;

namespace CalvaDor.Commands
{
    [Obsolete("The regenerate-certificate command has been deprecated and will be removed in 4.0. Use `NewCertificateCommand` instead. Will be treated as an error from version 4.0.0. Will be removed in version 4.0.0.")]
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    public class RegenerateCertificateCommand : AbstractStandardCommand
    {
        readonly Diagnostics.ILog log;
        readonly Lazy<ICertificateGenerator> certificateGenerator;
        readonly Lazy<Core.RelationalStorage.IRelationalStoreFactory> storage;
        readonly Lazy<IStoreInitializer> storeInitializer;
        /// <summary>
        /// A set, so giving --octopus-tentacle twice still regenerates that certificate once.
        /// </summary>
        readonly HashSet<string> regeneratedCertificateIds = new HashSet<string>();

        public RegenerateCertificateCommand(IApplicationInstanceSelector selector, Diagnostics.ILog log, Lazy<Core.RelationalStorage.IRelationalStoreFactory> storage, Lazy<IStoreInitializer> storeInitializer, Lazy<ICertificateGenerator> certificateGenerator)
            : base(selector)
        {
            this.storage = storage;
            this.storeInitializer = storeInitializer;
            this.log = log;
            this.certificateGenerator = certificateGenerator;

            // The handler ignores the option value and only records the id, so the flag's presence
            // is all that matters.
            Options.Add("t|octopus-tentacle", "Regenerate the certificate used to authenticate to Tentacles", v => regeneratedCertificateIds.Add(CertificateConfiguration.GlobalId));
            Options.Add("a|octopus-azure", "DEPRECATED in 3.0: Use Accounts to update or regenerate Azure Management Certificates.", v => regeneratedCertificateIds.Add(CertificateConfiguration.LegacyAzureManagementCertificateId));
        }

        protected override void Start()
        {
            base.Start();

            log.Warn("The regenerate-certificate command has been deprecated in favour of the new-certificate command.");

            // This runs before the emptiness check, so --octopus-azure fails with its own message
            // even when combined with -t, before any storage is touched.
            if (regeneratedCertificateIds.Any(id => id == CertificateConfiguration.LegacyAzureManagementCertificateId))
            {
                throw new ControlledFailureException("--octopus-azure was deprecated in 3.0. Use Accounts to update or regenerate your Azure Management Certificates.");
            }

            if (!regeneratedCertificateIds.Any())
            {
                throw new ControlledFailureException("Please select the certificates to regenerate. For example: --octopus-tentacle.");
            }

            log.Info("Regenerating certificates...");

            // The store is initialized before the transaction opens, because the transaction is
            // taken from the same storage.
            storeInitializer.Value.Initialize();
            using (var transaction = storage.Value.RelationalStore.BeginTransaction(RetriableOperation.Delete | RetriableOperation.Select, "RegenerateCertificateCommand"))
            {
                foreach (var certificateId in regeneratedCertificateIds)
                {
                    var certificate = transaction.LoadRequired<CertificateConfiguration>(certificateId);
                    // Read before SetX509Certificate, because afterwards Thumbprint reports the
                    // new key.
                    var oldThumbprint = certificate.Thumbprint;
                    var newKey = certificateGenerator.Value.GenerateNew(certificate.Name);
                    certificate.SetX509Certificate(newKey);
                    var newThumbprint = certificate.Thumbprint;
                    log.Info($"The certificate {certificate.Name} was regenerated; old thumbprint = {oldThumbprint}, new thumbprint = {newThumbprint}");
                    transaction.Update(certificate);
                }

                // Commit is only reached after every id in the loop has been loaded and updated;
                // an exception inside the loop skips it.
                transaction.Commit();
                // The restart vote is cast only after a successful commit.
                VoteForRestart();
            }
        }
    }
}
