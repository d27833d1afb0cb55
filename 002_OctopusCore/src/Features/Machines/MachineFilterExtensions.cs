/*
 * Generic LINQ filters over machines by enabled state, health status and communication style. Each
 * returns a deferred query, and the CSV forms leave the sequence untouched when the list is empty.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.Endpoints;

namespace Octopus.Core.Features.Machines
{
    public static class MachineFilterExtensions
    {
        public static IEnumerable<T> FilterByDisabled<T>(this IEnumerable<T> items) where T : Machine
        {
            return items.Where(i => i.IsDisabled);
        }

        public static IEnumerable<T> FilterByEnabled<T>(this IEnumerable<T> items) where T : Machine
        {
            return items.Where(i => !i.IsDisabled);
        }
        
        public static IEnumerable<TMachine> FilterByHealthStatusCsv<TMachine>(this IEnumerable<TMachine> machines, string healthStatusCsv) where TMachine : Machine
        {
            var healthStatuses = healthStatusCsv.SplitCsv();
            // Statuses are compared with the string form of each machine's health summary, so CSV
            // entries must match those names.
            if (healthStatuses.Any())
                machines = machines.Where(m => healthStatuses.Contains(m.GetMachineHealthStatusSummary().ToString()));
            return machines;
        }

        public static IEnumerable<TMachine> FilterByHealthStatus<TMachine>(this IEnumerable<TMachine> machines, params MachineStatus[] statuses) where TMachine : Machine
        {
            // A machine with no health record is always kept. With no statuses given, only such
            // machines remain.
            return machines.Where(m => m.Health == null || statuses.Contains(m.Health.Status));
        }

        public static IEnumerable<TMachine> FilterByCommStyleCsv<TMachine>(this IEnumerable<TMachine> machines, string commStyleCsv) where TMachine : Machine
        {
            var commStyles = commStyleCsv.SplitCsv();
            // A machine without an endpoint yields null here rather than throwing.
            if (commStyles.Any())
                machines = machines.Where(m => commStyles.Contains(m.Endpoint?.DeploymentTargetType.ToCommunicationStyle().ToString()));
            return machines;
        }
    }
}
