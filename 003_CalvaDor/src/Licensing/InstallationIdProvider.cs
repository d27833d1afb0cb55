/*
 * Reads the installation identifier from the singleton upgrade-availability record on first
 * request and caches it in the instance, so later calls never touch the store.
 */
using System;
using Nevermore;
using Octopus.Core.Model.Installation;

namespace CalvaDor.Licensing
{
    public class InstallationIdProvider : IInstallationIdProvider
    {
        readonly IRelationalStore store;
        /// <summary>
        /// Null until the first GetInstallationId call loads it, after which this instance keeps
        /// the value for its lifetime.
        /// </summary>
        Guid? installationId;

        public InstallationIdProvider(IRelationalStore store)
        {
            this.store = store;
        }

        public Guid GetInstallationId()
        {
            if (installationId == null)
            {
                using (var transaction = store.BeginTransaction(RetriableOperation.Delete | RetriableOperation.Select, "InstallationIdProvider"))
                {
                    var upgradeAvailability = transaction.Load<UpgradeAvailability>(UpgradeAvailability.SingletonId);

                    installationId = upgradeAvailability.InstallationId;
                }
            }

            return installationId.Value;
        }
    }
}
