/*
 * Shapes a stored Machine into an API resource and can rebuild a Tentacle URI from its host and
 * port fields. CreateFrom copies the machine's identity, endpoint pieces, thumbprint, environments
 * and roles, derives a single status and attaches a self link to the machine API route. ParseUri
 * goes the other way and builds an http URI from the trimmed host and port strings.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Web.Mvc;
using AutoMapper;
using Newtonsoft.Json;
using Octopus.Core.Model;
using Octopus.Portal.Application;
using Octopus.Shared.Extensions;

namespace Octopus.Portal.Models
{
    public class MachineResource : IResource
    {
        public string Id { get; set; }

        [Trim]
        public string Name { get; set; }

        public string TentacleEndpoint { get; set; }

        [Trim]
        public string TentacleHostName { get; set; }

        [Trim]
        public string TentaclePort { get; set; }

        [Trim]
        public string Thumbprint { get; set; }

        public bool Disabled { get; set; }
        public string[] EnvironmentIds { get; set; }
        
        [AllowCsv]
        public string[] Roles { get; set; }

        public Uri Uri { get; set; }

        /// <summary>
        /// The status is written to JSON as its enum name, such as "NeedsUpgrade", rather than its
        /// number.
        /// </summary>
        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public MachineModelStatus Status { get; set; }
        public string StatusSummary { get; set; }

        public Uri ParseUri()
        {
            var port = String.IsNullOrWhiteSpace(TentaclePort) ? "10933" : TentaclePort;
            return new Uri("http://" + TentacleHostName + ":" + port);
        }

        public LinkCollection Links { get; set; }

        public static MachineResource CreateFrom(Machine machine)
        {
            // Status is chosen in order: Disabled wins, then NeedsUpgrade when NeedsUpgrading is
            // true (null counts as false), then Unknown when there is no health, Offline for
            // NeedsAttention, and Online otherwise. For example, an enabled machine with both
            // NeedsUpgrading and Health null is Unknown. Roles are de-duplicated ignoring case,
            // keeping the first spelling, then sorted. The port is formatted with the invariant
            // culture.
            var result = new MachineResource
            {
                Id = machine.Id,
                Name = machine.Name,
                TentacleEndpoint = machine.Uri.ToString(),
                TentacleHostName = machine.Uri.Host,
                TentaclePort = machine.Uri.Port.ToString(CultureInfo.InvariantCulture),
                Thumbprint = machine.Thumbprint,
                StatusSummary = machine.StatusSummary,
                EnvironmentIds = machine.Environments.ToArray(),
                Roles = machine.Roles.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(o => o).ToArray(),
                Status = machine.Disabled
                             ? MachineModelStatus.Disabled
                             : machine.NeedsUpgrading ?? false
                                   ? MachineModelStatus.NeedsUpgrade
                                   : machine.Health == null
                                         ? MachineModelStatus.Unknown
                                         : machine.Health.Status == MachineStatus.NeedsAttention
                                               ? MachineModelStatus.Offline
                                               : MachineModelStatus.Online,
                Uri = machine.Uri,
                Disabled = machine.Disabled,
                Links = new LinkCollection(Routes.Api.Machines.Get(machine.Id))
            };
            return result;
        }
    }
}
