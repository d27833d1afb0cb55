/*
 * Holds lookup tables from project, channel, environment and tenant ids to their names, built once
 * from id/name pairs. It answers two kinds of question: whether a deployment or stream falls
 * inside the loaded projects, environments and tenants, and what name an id maps to. An id missing
 * from its table counts as not visible and has no name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model.Insights;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Insights.Data
{
    public class DocumentsTheUserCanSee
    {
        /// <summary>
        /// Each map holds only the ids passed to the constructor, and the maps are never changed
        /// after construction.
        /// </summary>
        private readonly Dictionary<ProjectId, ProjectName> projectMap;
        private readonly Dictionary<ChannelId, ChannelName> channelMap;
        private readonly Dictionary<DeploymentEnvironmentId, DeploymentEnvironmentName> environmentMap;
        private readonly Dictionary<TenantId, TenantName> tenantMap;

        public DocumentsTheUserCanSee(IReadOnlyList<(ProjectId id, ProjectName name)> projects,
            IReadOnlyList<(ChannelId id, ChannelName name)> channels,
            IReadOnlyList<(DeploymentEnvironmentId id, DeploymentEnvironmentName name)> environments,
            IReadOnlyList<(TenantId id, TenantName name)> tenants)
        {
            // ToDictionary throws on a repeated id, so each list passed in must hold every id at
            // most once, for example after de-duplication by the caller or the store.
            projectMap = projects.ToDictionary(p => p.id, p => p.name);
            channelMap = channels.ToDictionary(p => p.id, c => c.name);
            environmentMap = environments.ToDictionary(p => p.id, e => e.name);
            tenantMap = tenants.ToDictionary(p => p.id, t => t.name);
        }

        /// <summary>
        /// With all four maps empty, every CanSee call with a project fails the project check, and
        /// every GetName call throws.
        /// </summary>
        public static DocumentsTheUserCanSee Empty() => new(
            Array.Empty<(ProjectId, ProjectName)>(),
            Array.Empty<(ChannelId, ChannelName)>(),
            Array.Empty<(DeploymentEnvironmentId, DeploymentEnvironmentName)>(),
            Array.Empty<(TenantId, TenantName)>());

        public bool CanSee(InsightsDeploymentStream stream)
            => CanSee(stream.ProjectId, stream.EnvironmentId, stream.TenantId);

        public bool CanSee(Model.Insights.InsightsDeployment deployment)
            => CanSee(deployment.ProjectId, deployment.EnvironmentId, deployment.TenantId);

        /// <summary>
        /// A deployment is visible only if both its project and its environment were loaded and its
        /// tenant check passes; channels play no part in visibility.
        /// </summary>
        public bool CanSee(ProjectId projectId, DeploymentEnvironmentId environmentId, TenantId tenantId)
            => projectMap.ContainsKey(projectId)
               && environmentMap.ContainsKey(environmentId)
               && CanSee(tenantId);

        /// <summary>
        /// A null tenant id means the deployment is untenanted, so it passes; a non-null tenant id
        /// must have been loaded.
        /// </summary>
        public bool CanSee(TenantId id)
            => id == null || tenantMap.ContainsKey(id);

        /// <summary>
        /// The GetName overloads throw when the id is unknown, while the GetNameOrNull overloads
        /// return null, so callers pick one by whether a missing id is an error.
        /// </summary>
        public ProjectName GetName(ProjectId id)
            => GetNameOrNull(id) ?? throw new Exception($"Could not map {id} to a name");

        public ProjectName GetNameOrNull(ProjectId id)
            => projectMap.TryGetValue(id, out var name) ? name : null;

        public ChannelName GetName(ChannelId id)
            => GetNameOrNull(id) ?? throw new Exception($"Could not map {id} to a name");

        public ChannelName GetNameOrNull(ChannelId id)
            => channelMap.TryGetValue(id, out var name) ? name : null;

        public DeploymentEnvironmentName GetName(DeploymentEnvironmentId id)
            => GetNameOrNull(id) ?? throw new Exception($"Could not map {id} to a name");

        public DeploymentEnvironmentName GetNameOrNull(DeploymentEnvironmentId id)
            => environmentMap.TryGetValue(id, out var name) ? name : null;

        public TenantName GetName(TenantId id)
            => GetNameOrNull(id) ?? throw new Exception($"Could not map {id} to a name");

        /// <summary>
        /// A null tenant id gives null, but a non-null id that is not in the map throws, unlike
        /// GetNameOrNull, which returns null in both cases.
        /// </summary>
        public TenantName GetNameIfNotNull(TenantId id)
            => id == null ? null : GetNameOrNull(id) ?? throw new Exception($"Could not map {id} to a name");

        /// <summary>
        /// The null check comes first because Dictionary.TryGetValue throws on a null key.
        /// </summary>
        public TenantName GetNameOrNull(TenantId id)
            => id == null ? null : tenantMap.TryGetValue(id, out var name) ? name : null;
    }
}
