using System;
using System.Data;
using Octopus.Core.Model.Installation;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Features.Licensing;

namespace Octopus.Core.Features.Installations
{
    /// <summary>
    /// Get the installation ID stored inside the UpgradeAvailability object in the relational store.
    /// We cache the ID since it should never change and avoid any DB hits.
    /// </summary>
    public class InstallationIdProvider : IInstallationIdProvider
    {
        readonly IRawRelationalStore store;
        Guid? installationId;

        public InstallationIdProvider(IRawRelationalStore store)
        {
            this.store = store;
        }

        public Guid GetInstallationId()
        {
            // The first call loads the ID and later calls return the cached value. The
            // check-then-set is not locked, so concurrent first calls may each read the store, but
            // they all store the same ID.
            if (installationId == null)
            {
                using var tx = store.BeginTransaction("InstallationIdProvider", IsolationLevel.ReadCommitted);
                // LoadRequired fails instead of returning null when the singleton record is
                // missing, so the Value read below always has a value.
                var upgradeAvailability = tx.LoadRequired<UpgradeAvailability, string>(UpgradeAvailability.SingletonId);
                installationId = upgradeAvailability.InstallationId;
            }

            return installationId.Value;
        }
    }
}
