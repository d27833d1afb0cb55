/*
 * Switches the server's single stored maintenance configuration on before a migration and off
 * afterwards, storing an event with each change. Enter reports the prior state through its out
 * parameter, and passing that to Exit leaves maintenance on when it was already on. For example,
 * if it was off, Enter turns it on and returns false, then Exit turns it off. If it was on, Enter
 * changes nothing and returns true, and Exit returns at once.
 */
using Nevermore;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Maintenance;
using CalvaDor.Extensibility.Authentication.HostServices;

namespace CalvaDor.Orchestration.Migrations.Util
{
    static class MaintenanceModeHelper
    {
        public static void EnterMaintenanceModeIfRequired(IRelationalStore store, IEventStore eventStore, out bool preExportMaintenanceMode)
        {
            using (IRelationalTransaction trxn = store.BeginTransaction(RetriableOperation.Delete | RetriableOperation.Update, $"{nameof(MaintenanceModeHelper)}.{nameof(EnterMaintenanceModeIfRequired)}"))
            {
                MaintenanceConfiguration maintenanceConfiguration = trxn.LoadRequired<MaintenanceConfiguration>(MaintenanceConfiguration.SingletonId);
                preExportMaintenanceMode = maintenanceConfiguration.IsInMaintenanceMode;
                if (maintenanceConfiguration.IsInMaintenanceMode)
                {
                    // Returning here disposes the transaction uncommitted. Nothing was changed, so
                    // no event is recorded.
                    return;
                }
                maintenanceConfiguration.IsInMaintenanceMode = true;

                // The event is stored through the same transaction as the update, so both commit
                // together or not at all.
                eventStore.Store(trxn, Event.Build(EventCategory.General).Append("Maintenance Configuration was changed."), maintenanceConfiguration, null);

                trxn.Update(maintenanceConfiguration);
                trxn.Commit();
            }
        }
        /// <summary>
        /// A null argument, which is the default, always switches maintenance mode off.
        /// </summary>
        public static void ExitMaintenanceModeIfRequired(IRelationalStore store, IEventStore eventStore, bool? preExportMaintenanceMode = null)
        {
            if (preExportMaintenanceMode.HasValue && preExportMaintenanceMode.Value)
            {
                return;
            }
            using (IRelationalTransaction trxn = store.BeginTransaction(RetriableOperation.Delete | RetriableOperation.Update, $"{nameof(MaintenanceModeHelper)}.{nameof(ExitMaintenanceModeIfRequired)}"))
            {
                MaintenanceConfiguration maintenanceConfiguration = trxn.LoadRequired<MaintenanceConfiguration>(MaintenanceConfiguration.SingletonId);
                maintenanceConfiguration.IsInMaintenanceMode = false;

                eventStore.Store(trxn, Event.Build(EventCategory.General).Append("Maintenance Configuration was changed."), maintenanceConfiguration, null);

                trxn.Update(maintenanceConfiguration);
                trxn.Commit();
            }
        }
    }
}
