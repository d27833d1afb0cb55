using System.Linq;
using Octopus.Core.Model.Environments;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.EphemeralEnvironments;

public static class EphemeralDeploymentEnvironmentQueryExtensions
{
    /// <summary>
    /// Keeps the environments the project is connected to; when statuses are given, only those whose
    /// status for the project is one of them. An empty array keeps every linked environment.
    /// </summary>
    public static IQueryable<EphemeralDeploymentEnvironment> WhereProjectIsLinked(this IQueryable<EphemeralDeploymentEnvironment> query,
                                                                                   string projectId,
                                                                                   EphemeralEnvironmentProjectStatus[] statuses)
    {
        var linkedProjectId = projectId.ToProjectId()!;
        var statusNames = statuses.Select(s => s.ToString()).ToArray();
        return query.Where(env => env.AllConnectedProjects().Contains(linkedProjectId)
                                  && (statusNames.Length == 0 || statusNames.Contains(env.GetProvisioningStatusForProject(projectId))));
    }
}
