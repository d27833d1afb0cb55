/*
 * Maps a machine to a display model and folds its upgrade flag and health into a single status.
 */
using System;

namespace Octopus.Portal.Models.Variables
{
    public class MachineModel
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string StatusSummary { get; set; }
        public MachineModelStatus Status { get; set; }
        public Uri Uri { get; set; }
    }

    public class MachineModelBuilder
    {
        public MachineModel CreateFrom(Octopus.Core.Model.Machine machine)
        {
            return new MachineModel {
                Id = machine.Id,
                Name = machine.Name,
                StatusSummary = machine.StatusSummary,
                Uri = machine.Uri,
                Status = (machine.NeedsUpgrading ?? false)
                    ? MachineModelStatus.NeedsUpgrade
                    : machine.Health == null
                        ? MachineModelStatus.Unknown
                        : machine.Health.Status == Core.Model.MachineStatus.Healthy
                            ? MachineModelStatus.Healthy
                            : MachineModelStatus.Unhealthy
            };
        }
    }
}
