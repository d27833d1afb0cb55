/*
 * Builds markdown text that describes a machine in health check output: a link labelled with the
 * machine name, followed by the endpoint description and version when present. The link route is
 * chosen by whether the machine is a deployment target or a worker.
 */
using System;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Machines.Endpoints;
using Octopus.Core.Model.Machines.Workers;
using Octopus.Core.Resources.Endpoints;
using Octopus.Core.Routes;
using Octopus.Core.Util;
using Octopus.Versioning;

namespace CalvaDor.Orchestration.ServerTasks.HealthCheck.Providers;

public static class MachineDescriptionProvider
{
    public static string GetDescription(Machine machine, IVersion version)
    {
        var machineLink = GetLinkToMachine(machine);

        if (machine.Endpoint is OfflineDropEndpoint { Destination.DestinationType: OfflineDropDestinationType.FileSystem })
        {
            // This is a special case, rather than give a URL to where on the filesystem a target was deployed
            // to just render the target name.
            return $"[{machine.Name}]({machineLink})";
        }

        var description = $"[{machine.Name}]({machineLink})";
        // For example, endpoint description X with version 1.0.0 gives "[name](link) at X, running
        // version 1.0.0", while an empty or whitespace description with no version leaves only the
        // link.
        var additionalEndpointInfo = machine.Endpoint.Description + (version is not null ? $", running version {version}" : "");

        if (!string.IsNullOrWhiteSpace(additionalEndpointInfo))
        {
            description += $" at {additionalEndpointInfo}";
        }

        return description;
    }

    public static string GetLinkToMachine(Machine machine)
    {
        // Any Machine that is neither a deployment target nor a worker throws
        // ArgumentOutOfRangeException, and GetDescription lets that exception propagate.
        return machine switch
        {
            DeploymentTarget d => Route.Web.ForSpace(d.SpaceId).Machines.Show.Resolve(new { id = d.Id }),
            Worker w => Route.Web.ForSpace(w.SpaceId).Workers.Show.Resolve(new { id = w.Id }),
            _ => throw new ArgumentOutOfRangeException(nameof(machine))
        };
    }
}
