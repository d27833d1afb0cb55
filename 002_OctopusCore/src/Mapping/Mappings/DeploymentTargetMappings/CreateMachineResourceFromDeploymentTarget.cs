/*
 * Turns a deployment target into a machine resource. Create awaits the endpoint resource, copies
 * the target's fields, fills the tentacle-endpoint-specific properties through a shared helper,
 * swaps tag ids for canonical names, sorts the roles and adds the machine links. CreateMany maps a
 * list by awaiting Create for each target one at a time, so results keep the input order and no
 * two targets are mapped concurrently.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Machines;
using Octopus.Core.Features.Machines.DeploymentTargets.Mapping;
using Octopus.Core.Features.Machines.Endpoints;
using Octopus.Core.Features.Tags;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Util;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.MessageContracts.Extensions;
using CalvaDor.MessageContracts.Features.Machines;

namespace Octopus.Core.Mapping.Mappings.DeploymentTargetMappings;

public class CreateMachineResourceFromDeploymentTarget : ICreateMachineResourceFromDeploymentTarget
{
    readonly ICreateEndpointResourceFromEndpoint endpointResourceCreator;
    readonly ICanonicalTagNameMapper canonicalTagNameMapper;

    public CreateMachineResourceFromDeploymentTarget(
        ICreateEndpointResourceFromEndpoint endpointResourceCreator,
        ICanonicalTagNameMapper canonicalTagNameMapper)
    {
        this.endpointResourceCreator = endpointResourceCreator;
        this.canonicalTagNameMapper = canonicalTagNameMapper;
    }

    public async Task<MachineResource> Create(DeploymentTarget source, CancellationToken cancellationToken)
    {
        var metadata = source.GetMetadata();

        var resource = new MachineResource()
        {
            Id = source.Id,
            Architecture = source.Architecture,
            Endpoint = await endpointResourceCreator.Create(source.Endpoint, cancellationToken),
            EnvironmentIds = source.EnvironmentIds.ToReferenceCollection(),
            HasLatestCalamari = source.HasLatestCalamari,
            IsDisabled = source.IsDisabled,
            IsInProcess = source.IsInProcess,
            MachinePolicyId = source.MachinePolicyId,
            Name = source.Name.NullIfNullOrWhitespace() ?? string.Empty,
            Slug = source.Slug,
            OperatingSystem = source.OperatingSystem,
            Roles = source.Roles.ToReferenceCollection(),
            ShellName = source.ShellName,
            ShellVersion = source.ShellVersion,
            SpaceId = source.SpaceId,
            StatusSummary = source.StatusSummary,
            TenantedDeploymentParticipation = source.TenantedDeploymentParticipation,
            TenantIds = source.TenantIds.ToReferenceCollection(),
            LastModifiedBy = metadata.LastModifiedBy,
            LastModifiedOn = metadata.LastModifiedOn,
            HealthStatus = source.GetMachineHealthStatusSummary()
        };

        MachineBasedResourceMapping.MapTentacleEndpointSpecificProperties(source, resource);

        // Tag ids whose canonical name comes back null are dropped by WhereNotNull. The sequence
        // is lazy and is read when ReplaceAll runs, which also discards any tags already on the
        // resource.
        var tenantTags = source.TenantTags.Select(t => canonicalTagNameMapper.GetCanonicalTagNameFromTagId(t)).WhereNotNull();
        resource.TenantTags.ReplaceAll(tenantTags);
        // Roles are ordered with the default comparer; for example, roles "web", "db" become "db",
        // "web".
        resource.Roles = new CalvaDor.MessageContracts.ReferenceCollection(source.Roles.OrderBy(o => o));

        var machineRoutes = Core.Routes.Route.Api.ForSpace(resource.SpaceId).Machines;
            
        // Self and Connection are fully resolved with the target id. TasksTemplate and
        // SinglyScopedVariableDetails use ResolvePartial with only the id supplied.
        resource.Links = CalvaDor.MessageContracts.LinkCollection.Self(UrlTemplate.Resolve(machineRoutes.Get, new {id = source.Id}))
            .Add("Connection", UrlTemplate.Resolve(machineRoutes.GetConnection, new {id = source.Id}))
            .Add("TasksTemplate", UrlTemplate.ResolvePartial(machineRoutes.GetTasks, new { id = source.Id }))
            .Add("SinglyScopedVariableDetails", UrlTemplate.ResolvePartial(machineRoutes.GetSinglyScopedVariableDetails, new { id = source.Id }));

        return resource;
    }

    public async Task<MachineResource[]> CreateMany(
        IReadOnlyList<DeploymentTarget> targets,
        CancellationToken cancellationToken)
    {
        // The array is sized from Count up front and filled by position. If any Create throws, no
        // array is returned. An empty list yields an empty array.
        var result = new MachineResource[targets.Count];
        var idx = 0;
        foreach (var target in targets)
        {
            result[idx++] = await Create(target, cancellationToken);
        }

        return result;
    }
}
