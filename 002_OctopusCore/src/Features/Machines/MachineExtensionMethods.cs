/*
 * Extension helpers that narrow machine sequences by disabled state, summary health, communication
 * style, shell, operating system, thumbprint and target type. It also maps a machine's state to a
 * summary health value. Most filters return the input unchanged when their criterion is null,
 * blank or empty, so optional criteria can be chained. The disabled and enabled filters work on
 * IQueryable, and the rest run in memory over IEnumerable. The health filter depends on
 * MachineMapping, so changes to the summary rules change which machines it keeps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.Endpoints;
using Octopus.Core.Resources;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.Extensibility.Sashimi.Server.Contracts;
using CalvaDor.MessageContracts.Features.Machines;

namespace Octopus.Core.Features.Machines
{
    public static class MachineFilterExtensionMethods
    {
        /// <summary>
        /// Always filters, keeping only disabled machines; unlike the nullable overload, it has no
        /// pass-through case.
        /// </summary>
        public static IQueryable<T> FilterByDisabled<T>(this IQueryable<T> items) where T : Machine
        {
            return items.Where(i => i.IsDisabled);
        }

        /// <summary>
        /// Null means no filtering. True keeps disabled machines and false keeps enabled ones.
        /// </summary>
        public static IQueryable<T> FilterByDisabled<T>(this IQueryable<T> items, bool? isDisabled) where T : Machine
        {
            if (isDisabled.HasValue)
            {
                return items.Where(i => i.IsDisabled == isDisabled);
            }

            return items;
        }

        public static IQueryable<T> FilterByEnabled<T>(this IQueryable<T> items) where T : Machine
        {
            return items.Where(i => !i.IsDisabled);
        }

        /// <summary>
        /// Splits the comma-separated text and delegates. The health filter then leaves the
        /// sequence unchanged if the split gives no values.
        /// </summary>
        public static IEnumerable<TMachine> FilterByHealthStatusCsv<TMachine>(this IEnumerable<TMachine> machines, string healthStatusCsv)
            where TMachine : Machine
        {
            var healthStatuses = healthStatusCsv.SplitCsv().ToArray();
            return FilterByHealthStatus(machines, healthStatuses);
        }

        public static IEnumerable<TMachine> FilterByHealthStatus<TMachine>(this IEnumerable<TMachine> machines, string[] healthStatuses)
            where TMachine : Machine
        {
            if (!healthStatuses.IsNullOrEmpty())
            {
                // Each machine's summary is computed by MachineMapping and compared by its enum
                // name using case-sensitive array Contains. For example, ["Healthy",
                // "HasWarnings"] keeps online machines, in-process machines and machines needing
                // an upgrade.
                return machines.Where(m => healthStatuses.Contains(MachineMapping.GetMachineHealthStatusSummary(m).ToString()));
            }

            return machines;
        }
        
        public static IEnumerable<TMachine> FilterByCommStyles<TMachine>(this IEnumerable<TMachine> machines, string[] commStyles)
            where TMachine : Machine
        {
            // Unlike FilterByCommStyle, this overload expects a non-null array, because it reads
            // Length directly.
            if (commStyles.Length > 0)
            {
                // ToString("G") produces the enum member's name, so the array must hold names
                // rather than numbers. A machine with no endpoint or target type yields null and
                // matches only if the array contains null.
                return machines.Where(m => commStyles.Contains(m.Endpoint?.DeploymentTargetType?.ToCommunicationStyle().ToString("G")));
            }

            return machines;
        }

        public static IEnumerable<TMachine> FilterByCommStyle<TMachine>(this IEnumerable<TMachine> machines, string[]? commStyles)
            where TMachine : Machine
        {
            // Uses the same match as FilterByCommStyles but treats a null array as no filter.
            if (commStyles is { Length: > 0 })
            {
                return machines.Where(m => commStyles.Contains(m.Endpoint?.DeploymentTargetType?.ToCommunicationStyle().ToString("G")));
            }

            return machines;
        }

        public static IEnumerable<TMachine> FilterByShellNames<TMachine>(this IEnumerable<TMachine> items, string[]? shellNames)
            where TMachine : Machine
        {
            if (shellNames is { Length: > 0 })
            {
                // Shell names must match exactly, including case.
                return items.Where(i => shellNames.Contains(i.ShellName));
            }

            return items;
        }

        public static IEnumerable<TMachine> FilterByOperatingSystemNames<TMachine>(this IEnumerable<TMachine> items, string[]? operatingSystemNames)
            where TMachine : Machine
        {
            if (operatingSystemNames is { Length: > 0 })
            {
                return items.Where(i => operatingSystemNames.Contains(i.OperatingSystem));
            }

            return items;
        }

        public static IEnumerable<TMachine> FilterByThumbprint<TMachine>(this IEnumerable<TMachine> machines, string? thumbprint)
            where TMachine : Machine
        {
            // A null, empty or whitespace-only thumbprint disables this filter.
            if (string.IsNullOrWhiteSpace(thumbprint))
            {
                return machines;
            }

            // Only machines whose endpoint yields a tentacle configuration can match, and the
            // thumbprint comparison is ordinal, so case matters.
            return machines.Where(machine => machine.Endpoint.TryGetTentacleEndpointConfiguration(out var endpoint) && endpoint.Thumbprint.Equals(thumbprint, StringComparison.Ordinal));
        }

        public static IEnumerable<TMachine> FilterByDeploymentTargetTypesCsv<TMachine>(this IEnumerable<TMachine> items, string? csv)
            where TMachine : Machine
        {
            // When the split gives any values, each machine must have an Endpoint with a
            // DeploymentTargetType, since its Id is read without null checks.
            var deploymentTargetTypes = csv.SplitCsv();
            if (deploymentTargetTypes.Count > 0)
            {
                return items.Where(i => deploymentTargetTypes.Contains(i.Endpoint.DeploymentTargetType.Id));
            }

            return items;
        }

        public static IEnumerable<TMachine> FilterByDeploymentTargetTypes<TMachine>(this IEnumerable<TMachine> items, string[]? deploymentTargetTypes)
            where TMachine : Machine
        {
            if (deploymentTargetTypes is { Length: > 0 })
            {
                return items.Where(i => deploymentTargetTypes.Contains(i.Endpoint.DeploymentTargetType.Id));
            }

            return items;
        }
    }

    public static class MachineMapping
    {
        /// <summary>
        /// The rules apply in order. A disabled machine is Unknown even if online. An in-process
        /// machine is Healthy without needing a health record. A missing Health is Unknown.
        /// Otherwise the recorded status maps one-to-one, and any other status throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public static MachineModelHealthStatus GetMachineHealthStatusSummary(this Machine machine)
        {
            if (machine.IsDisabled)
                return MachineModelHealthStatus.Unknown;

            if (machine.IsInProcess)
                return MachineModelHealthStatus.Healthy;

            if (machine.Health == null)
                return MachineModelHealthStatus.Unknown;

            switch (machine.Health?.Status)
            {
                case MachineStatus.Online:
                    return MachineModelHealthStatus.Healthy;

                case MachineStatus.NeedsUpgrade:
                    return MachineModelHealthStatus.HasWarnings;

                case MachineStatus.ConnectionFailed:
                    return MachineModelHealthStatus.Unhealthy;

                case MachineStatus.Offline:
                    return MachineModelHealthStatus.Unavailable;

                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Applies the same decision order as the Machine overload, taking the three values
        /// directly so no Machine instance is needed. The two overloads must be kept in step.
        /// </summary>
        public static MachineModelHealthStatus GetMachineHealthStatusSummary(bool isDisabled, bool isInProcess, MachineStatus? healthStatus)
        {
            if (isDisabled)
                return MachineModelHealthStatus.Unknown;

            if (isInProcess)
                return MachineModelHealthStatus.Healthy;

            if (healthStatus is null)
                return MachineModelHealthStatus.Unknown;

            switch (healthStatus)
            {
                case MachineStatus.Online:
                    return MachineModelHealthStatus.Healthy;

                case MachineStatus.NeedsUpgrade:
                    return MachineModelHealthStatus.HasWarnings;

                case MachineStatus.ConnectionFailed:
                    return MachineModelHealthStatus.Unhealthy;

                case MachineStatus.Offline:
                    return MachineModelHealthStatus.Unavailable;

                default:
                    throw new ArgumentOutOfRangeException();
            }
        }
    }
}
