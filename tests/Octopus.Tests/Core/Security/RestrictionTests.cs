/*
 * Tests permission restrictions on showing applications and gateways, on creating tasks and on
 * cancelling tasks. Each test builds a principal from a map of permissions to grants, with scope
 * relationships supplied by ScopesOf. It then asks a restriction or filter whether the action is
 * allowed. A grant is either unrestricted for a scope or limited to one id. A denial shows as
 * IsVetoed, or in one case as an access exception.
 */
using System.Collections.ObjectModel;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Kubernetes.ArgoCD;
using CalvaDor.MessageContracts.Features.Kubernetes.KubernetesTinyTypes;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;
using CalvaDor.MessageContracts.Features.WorkerPools;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;
using CalvaDor.MessageContracts.Grpc;
using CalvaDor.Orchestration.ServerTasks.AdHocScript;
using Newtonsoft.Json.Linq;
using NodaTime;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Kubernetes.ArgoCD;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.ServerTasks.HealthChecks;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Security;
using Octopus.Core.Security.Permissions;
using Octopus.Core.Security.Restrictions;
using Octopus.Core.Security.Restrictions.ModelRestrictionMap.ArgoCDRestrictions;
using Octopus.Core.Security.Restrictions.ModelRestrictionMap.ServerTaskRestrictions;
using Octopus.Variables;

namespace Octopus.Tests.Core.Security;

public class RestrictionTests
{
    static readonly SpaceId Space = new("Spaces-1");

    // Environment view is scoped by environment, machine permissions by environment and tenant, and
    // task and deployment permissions by project, environment and tenant; other permissions are unscoped.
    static PermissionScopeRelationship[] ScopesOf(Permission permission) => permission switch
    {
        Permission.EnvironmentView => [PermissionScopeRelationship.Environments],
        Permission.MachineView or Permission.MachineEdit => [PermissionScopeRelationship.Environments, PermissionScopeRelationship.Tenants],
        Permission.TaskCreate or Permission.TaskCancel or Permission.DeploymentCreate => [PermissionScopeRelationship.Projects, PermissionScopeRelationship.Environments, PermissionScopeRelationship.Tenants],
        _ => [],
    };

    /// <summary>
    /// Builds a principal whose permission set answers GetRestrictionsFor from the map and returns
    /// no grants for a permission that is absent. Its scope relationships come from ScopesOf. The
    /// wrapped principal is a bare substitute, so only the permission set and the scopes shape the
    /// answers.
    /// </summary>
    static ISpacePartitionPrincipal Principal(Dictionary<Permission, RestrictedGrant[]> grants)
    {
        var permissionSet = Substitute.For<ISpacePartitionPermissionSet>();
        permissionSet.GetRestrictionsFor(Arg.Any<Permission>()).Returns(c => grants.GetValueOrDefault(c.Arg<Permission>(), []));
        var permissionScopes = Substitute.For<IPermissionScopes>();
        permissionScopes.GetScopeRelationshipsFor(Arg.Any<Permission>()).Returns(c => ScopesOf(c.Arg<Permission>()));
        return new SpacePartitionPrincipal(Substitute.For<IOctopusPrincipalInternal>(), permissionSet, permissionScopes);
    }

    /// <summary>
    /// With an empty map, every permission lookup yields no grants.
    /// </summary>
    static ISpacePartitionPrincipal PrincipalWithoutPermissions() => Principal(new());

    /// <summary>
    /// A grant that covers every document of type T for its scope.
    /// </summary>
    static IGrantForSpecificScope<T> All<T>() => new UnrestrictedGrantForSpecificScope<T>();
    /// <summary>
    /// A grant limited to the single id given.
    /// </summary>
    static IGrantForSpecificScope<T> Only<T>(string id) => new RestrictedGrantForSpecificScope<T>(new ReferenceCollection(id));

    /// <summary>
    /// Builds a task create restriction whose registrations hand back the given arguments for any
    /// task. The target store and the environment store are bare substitutes.
    /// </summary>
    static SpaceTaskCreateRestriction TaskCreateRestriction(object arguments)
    {
        var registrations = Substitute.For<IServerTaskRegistrations>();
        registrations.GetControllerAndArgumentsForTask(Arg.Any<ServerTask>()).Returns((typeof(object), arguments));
        return new SpaceTaskCreateRestriction(registrations,
            Substitute.For<IReadOnlyDocumentStore<DeploymentTarget, string>>(), Substitute.For<IReadOnlyDocumentStore<StaticDeploymentEnvironment, string>>());
    }

    /// <summary>
    /// Creates a task in the test space that passes the given name twice, with a fixed id and a
    /// normal weight.
    /// </summary>
    static ServerTask Task(string name) => new(Space, new ServerTaskId("ServerTasks-1"), name, name, DateTimeOffset.UnixEpoch, TaskWeights.Normal);

    /// <summary>
    /// Stubs a store whose query context and full table cache calls return the store itself, so
    /// chained calls still reach Query, which yields the given documents.
    /// </summary>
    static IReadOnlyDocumentStore<T, string> Store<T>(params T[] documents) where T : class, Octopus.Data.Model.IId<string>
    {
        var store = Substitute.For<IReadOnlyDocumentStore<T, string>>();
        store.WithQueryContext(default!).ReturnsForAnyArgs(store);
        store.WithFullTableCache().ReturnsForAnyArgs(store);
        store.Query().Returns(documents.AsQueryable());
        return store;
    }

    [Fact]
    public void An_application_with_a_source_without_environment_and_tenant_is_not_shown_to_a_user_without_machine_view()
    {
        var gateway = new ArgoCDGateway(new ArgoCDGatewayId("ArgoCDGateways-1"), Space, "gateway", new GrpcClientId("client"));
        var application = new ArgoCDApplication(new ArgoCDApplicationId("ArgoCDApplications-1"), Guid.NewGuid(), Space, "app",
            new KubernetesNamespace("argocd"), new ReadOnlyDictionary<string, string>(new Dictionary<string, string>()), gateway,
            new ArgoCDProjectName("default"), ArgoCDApplicationSyncStatus.Synced, ArgoCDApplicationHealthStatus.Healthy, Instant.FromUnixTimeSeconds(0), "", 0);
        // The single source is built with every optional field null, so it names no environment
        // and no tenant.
        application.ChangeApplicationSources(new ArgoCDApplicationSource(Space, null, null, null, null, null, null, null, 0, null, null, null, null));

        // A principal with no grants at all, and so without machine view, is expected to get a
        // veto for such an application.
        var result = new ArgoCDApplicationRestrictionFilter().ShouldInclude(application, PrincipalWithoutPermissions(), Substitute.For<IOctopusQueryExecutor>());

        Assert.True(result.IsVetoed);
    }

    [Fact]
    public void A_gateway_with_no_environments_or_tenants_is_not_shown_to_a_user_without_machine_view()
    {
        var gateway = new ArgoCDGateway(new ArgoCDGatewayId("ArgoCDGateways-1"), Space, "gateway", new GrpcClientId("client"));

        // A new gateway names no environments or tenants, and a principal without machine view is
        // vetoed for it too.
        var result = new ArgoCDGatewayRestrictionFilter().ShouldInclude(gateway, PrincipalWithoutPermissions(), Substitute.For<IOctopusQueryExecutor>());

        Assert.True(result.IsVetoed);
    }

    [Fact]
    public void A_script_for_a_tenant_in_two_environments_needs_task_create_for_that_tenant_in_both()
    {
        // The script targets Environments-1 and Environments-2 for Tenants-1, which gives two
        // environment and tenant pairs that task create must cover.
        var arguments = new ScriptTaskArguments("echo", ScriptSyntax.Bash);
        arguments.EnvironmentIds.Add(new DeploymentEnvironmentId("Environments-1"));
        arguments.EnvironmentIds.Add(new DeploymentEnvironmentId("Environments-2"));
        arguments.TenantIds.Add(new TenantId("Tenants-1"));
        var task = Task("AdHocScript");
        // The arguments the restriction sees come from the registrations substitute, not from this
        // object.
        task.Arguments = new JObject();
        // Machine edit in both environments, but task create for the tenant only in the first.
        var principal = Principal(new()
        {
            [Permission.EnvironmentView] = [new RestrictedGrant(null!, null!, All<StaticDeploymentEnvironment>(), null!)],
            [Permission.MachineEdit] =
            [
                new RestrictedGrant(null!, null!, Only<StaticDeploymentEnvironment>("Environments-1"), Only<Tenant>("Tenants-1")),
                new RestrictedGrant(null!, null!, Only<StaticDeploymentEnvironment>("Environments-2"), Only<Tenant>("Tenants-2")),
            ],
            [Permission.TaskCreate] = [new RestrictedGrant(All<Project>(), null!, Only<StaticDeploymentEnvironment>("Environments-1"), Only<Tenant>("Tenants-1"))],
        });

        // The task create grant covers only the pair of Environments-1 and Tenants-1, so the pair
        // of Environments-2 and Tenants-1 is left uncovered and the request is vetoed.
        var result = TaskCreateRestriction(arguments).CanCreate(task, principal, Substitute.For<IOctopusQueryExecutor>());

        Assert.True(result.IsVetoed);
    }

    [Fact]
    public void A_health_check_naming_an_environment_and_a_worker_pool_needs_worker_edit()
    {
        // Naming both an environment and a worker pool is what brings worker permissions into the
        // check.
        var arguments = new HealthCheckTaskArguments
        {
            EnvironmentId = new DeploymentEnvironmentId("Environments-1"),
            WorkerPoolId = new WorkerPoolId("WorkerPools-1"),
        };
        var task = Task("Health");
        task.Arguments = new JObject();
        // Environment view, machine edit and task create are all unrestricted, but the map has no
        // worker edit entry, so that lookup returns no grants.
        var principal = Principal(new()
        {
            [Permission.EnvironmentView] = [new RestrictedGrant(null!, null!, All<StaticDeploymentEnvironment>(), null!)],
            [Permission.MachineEdit] = [new RestrictedGrant(null!, null!, All<StaticDeploymentEnvironment>(), All<Tenant>())],
            [Permission.TaskCreate] = [new RestrictedGrant(All<Project>(), null!, All<StaticDeploymentEnvironment>(), All<Tenant>())],
        });

        // The missing worker permission surfaces as UserDoesNotHaveAccessException rather than as
        // a vetoed result.
        Assert.Throws<UserDoesNotHaveAccessException>(() => TaskCreateRestriction(arguments).CanCreate(task, principal, Substitute.For<IOctopusQueryExecutor>()));
    }

    [Fact]
    public void Cancelling_a_script_on_a_role_whose_machine_is_tenanted_by_a_tag_needs_machine_edit_for_the_tagged_tenant()
    {
        var tenant = new Tenant(Space, new TenantId("Tenants-1"), "tenant", "tenant");
        // The tenant and the machine share only a tag. The tenant affected by the cancel is
        // reached from the role to the machine, and from the machine's tag to the tenant, never by
        // tenant id.
        tenant.ChangeTenantTags(["TagSets-1/Tags-1"]);
        var machine = new DeploymentTarget(Space, new MachineId("Machines-1"), "web01", "web01", Substitute.For<Endpoint>());
        machine.ChangeRoles(["web"]);
        machine.ChangeTenantTags(["TagSets-1/Tags-1"]);
        var arguments = new ScriptTaskArguments("echo", ScriptSyntax.Bash);
        arguments.TargetRoles.Add("web");
        var registrations = Substitute.For<IServerTaskRegistrations>();
        registrations.GetControllerAndArgumentsForTask(Arg.Any<ServerTask>()).Returns((typeof(object), arguments));
        var task = Task("AdHocScript");
        // The stored copy returned for this task is an uncancelled task, so the difference between
        // the stored task and the updated task is the cancellation.
        task.Cancel(true, DateTimeOffset.UnixEpoch);
        var queryExecutor = Substitute.For<IOctopusQueryExecutor>();
        queryExecutor.GetUnmodifiedOriginalDocument<ServerTask, string>(task).Returns(Task("AdHocScript"));
        // The tenant store and the machine store hold only the documents above, so the tag lookup
        // can only reach Tenants-1.
        var restriction = new SpaceServerTaskViewAndEditRestriction(new RestrictionExpression(), new ModelAuthorizer(Substitute.For<IPermissionScopes>()),
            registrations, new UnmodifiedDataProvider<ServerTask, string>(null!), Store(tenant), Store(machine));
        // Machine edit only for another tenant.
        var principal = Principal(new()
        {
            [Permission.MachineEdit] = [new RestrictedGrant(null!, null!, All<StaticDeploymentEnvironment>(), Only<Tenant>("Tenants-2"))],
            [Permission.TaskCancel] = [new RestrictedGrant(All<Project>(), null!, All<StaticDeploymentEnvironment>(), All<Tenant>())],
        });

        // Task cancel is unrestricted, but machine edit covers only Tenants-2, so the tagged
        // Tenants-1 leaves the cancel vetoed.
        Assert.True(restriction.CanUpdate(task, principal, queryExecutor).IsVetoed);
    }

    [Fact]
    public void A_deploy_task_without_arguments_needs_the_deployment_permissions()
    {
        // The deploy task names a project and an environment but has null arguments, so any needed
        // permissions must come from these task fields.
        var task = Task("Deploy");
        task.ProjectId = new ProjectId("Projects-1");
        task.EnvironmentId = new DeploymentEnvironmentId("Environments-1");
        task.Arguments = null!;
        // The registrations hand back a plain object as the task's arguments.
        var restriction = TaskCreateRestriction(new object());
        var principal = PrincipalWithoutPermissions();

        var result = restriction.CanCreate(task, principal, Substitute.For<IOctopusQueryExecutor>());

        // With no grants at all, the deployment permissions are missing and creation is vetoed.
        Assert.True(result.IsVetoed);
    }
}
