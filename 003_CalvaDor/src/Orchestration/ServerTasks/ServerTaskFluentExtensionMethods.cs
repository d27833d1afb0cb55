// Fluent forms of ServerTask's argument and scope setters, as ServerTaskFactory chains them: written from its calls.
using System;
using Newtonsoft.Json;
using Octopus.Core.Model.ServerTasks;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Tenants;

namespace CalvaDor.Orchestration.ServerTasks;

static class ServerTaskFluentExtensionMethods
{
    public static ServerTask WithArguments<T>(this ServerTask task, T arguments, JsonSerializer serializer)
    {
        task.ChangeArguments(arguments, serializer);
        return task;
    }

    public static ServerTask WithScopeProperties(this ServerTask task, ProjectId projectId, DeploymentEnvironmentId? environmentId, TenantId? tenantId = null, string? runbookId = null)
    {
        task.ChangeScopeProperties(projectId, environmentId, tenantId, runbookId);
        return task;
    }

    public static ServerTask Apply(this ServerTask task, Action<ServerTask> change)
    {
        change(task);
        return task;
    }
}
