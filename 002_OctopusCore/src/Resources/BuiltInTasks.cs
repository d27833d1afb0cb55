using System;
using System.Linq;
using Octopus.Core.Model;

namespace Octopus.Core.Resources;

/// <summary>
/// The server tasks built into the server: their names (as the task controllers are registered
/// under them), the argument keys callers read from a task's Arguments, and the groups of names
/// that the task queue and the task API treat differently. Names are compared as exact strings.
/// </summary>
public static class BuiltInTasks
{
    [BuiltInTask(Name, "Deploy a release")]
    public static class Deploy
    {
        public const string Name = TaskNames.Deploy;

        public static class Arguments
        {
            public const string DeploymentId = "DeploymentId";
        }
    }

    [BuiltInTask(Name, "Run a runbook")]
    public static class RunbookRun
    {
        public const string Name = "RunbookRun";

        public static class Arguments
        {
            public const string RunbookRunId = "RunbookRunId";
        }
    }

    [BuiltInTask(Name, "Bulk deployment")]
    public static class BulkDeployment
    {
        public const string Name = "BulkDeployment";

        public static class Arguments
        {
            public const string BulkDeploymentId = "BulkDeploymentId";
        }
    }

    [BuiltInTask(Name, "Health check")]
    public static class Health
    {
        public const string Name = TaskNames.Health;

        /// <summary>
        /// The values RestrictedTo may take; the arguments infer one of them when none is given.
        /// </summary>
        public static string[] CanBeRestrictedTo() => new[] { "DeploymentTargets", "Workers", "Policies", "Unlimited" };

        public static class Arguments
        {
            public const string EnvironmentId = "EnvironmentId";
            public const string WorkerPoolId = "WorkerPoolId";
            public const string MachinePolicyId = "MachinePolicyId";
            public const string MachineIds = "MachineIds";
            public const string RestrictedTo = "RestrictedTo";
            public const string Timeout = "Timeout";
            public const string MachineTimeout = "MachineTimeout";
        }
    }

    [BuiltInTask(Name, "Upgrade Tentacles")]
    public static class Upgrade
    {
        public const string Name = TaskNames.Upgrade;

        public static string[] CanBeRestrictedTo() => new[] { "DeploymentTargets", "Workers", "Unlimited" };

        public static class Arguments
        {
            public const string EnvironmentId = "EnvironmentId";
            public const string WorkerPoolId = "WorkerPoolId";
            public const string MachineIds = "MachineIds";
            public const string RestrictedTo = "RestrictedTo";
        }
    }

    [BuiltInTask(Name, "Update Calamari")]
    public static class UpdateCalamari
    {
        public const string Name = "UpdateCalamari";

        public static class Arguments
        {
            public const string MachineIds = "MachineIds";
        }
    }

    [BuiltInTask(Name, "Run an ad-hoc script")]
    public static class AdHocScript
    {
        public const string Name = "AdHocScript";
    }

    [BuiltInTask(Name, "Back up the database")]
    public static class Backup
    {
        public const string Name = TaskNames.Backup;
    }

    [BuiltInTask(Name, "Apply retention policies")]
    public static class Retention
    {
        public const string Name = TaskNames.Retention;
    }

    [BuiltInTask(Name, "Send a test email")]
    public static class TestEmail
    {
        public const string Name = TaskNames.TestEmail;
    }

    [BuiltInTask(Name, "Test an account")]
    public static class TestAccount
    {
        public const string Name = "TestAccount";
    }

    [BuiltInTask(Name, "Test a Platform Hub account")]
    public static class TestPlatformHubAccount
    {
        public const string Name = "TestPlatformHubAccount";
    }

    [BuiltInTask(Name, "Check system integrity")]
    public static class SystemIntegrityCheck
    {
        public const string Name = "SystemIntegrityCheck";
    }

    [BuiltInTask(Name, "Re-index built-in package repository")]
    public static class SynchronizeBuiltInPackageRepositoryIndex
    {
        public const string Name = "SynchronizeBuiltInPackageRepositoryIndex";
    }

    [BuiltInTask(Name, "Synchronize community step templates")]
    public static class SyncCommunityActionTemplates
    {
        public const string Name = "SyncCommunityActionTemplates";
    }

    [BuiltInTask(Name, "Configure Let's Encrypt SSL certificate")]
    public static class ConfigureLetsEncrypt
    {
        public const string Name = "ConfigureLetsEncrypt";
    }

    [BuiltInTask(Name, "Export projects")]
    public static class ExportProjects
    {
        public const string Name = "ExportProjects";
    }

    [BuiltInTask(Name, "Import projects")]
    public static class ImportProjects
    {
        public const string Name = "ImportProjects";
    }

    [BuiltInTask(Name, "Migration import")]
    public static class MigrationImport
    {
        public const string Name = "MigrationImport";
    }

    [BuiltInTask(Name, "Migration partial export")]
    public static class MigrationPartialExport
    {
        public const string Name = "MigrationPartialExport";
    }

    [BuiltInTask(Name, "Fail orphaned tasks")]
    public static class FailOrphanedTasks
    {
        public const string Name = "FailOrphanedTasks";
    }

    [BuiltInTask(Name, "Process external feed triggers")]
    public static class ProcessExternalFeedTriggers
    {
        public const string Name = "ProcessExternalFeedTriggers";
    }

    [BuiltInTask(Name, "Process Git triggers")]
    public static class ProcessGitTriggers
    {
        public const string Name = "ProcessGitTriggers";
    }

    [BuiltInTask(Name, "Process recurring scheduled triggers")]
    public static class RecurringScheduledDeployments
    {
        public const string Name = "RecurringScheduledDeployments";
    }

    [BuiltInTask(Name, "Process subscriptions")]
    public static class Subscription
    {
        public const string Name = "Subscription";
    }

    [BuiltInTask(Name, "Apply automatic deprovisioning rules")]
    public static class AutomaticDeprovisioningRules
    {
        public const string Name = "AutomaticDeprovisioningRules";
    }

    [BuiltInTask(Name, "Migrate Git runbook history")]
    public static class MigrateGitRunbooks
    {
        public const string Name = "MigrateGitRunbooks";
    }

    [BuiltInTask(Name, "Update step template usages")]
    public static class UpdateStepTemplateUsages
    {
        public const string Name = "UpdateStepTemplateUsages";

        public static class Arguments
        {
            public const string ActionTemplateId = "ActionTemplateId";
            public const string ActionTemplateVersion = "ActionTemplateVersion";
            public const string ActionsToUpdate = "ActionsToUpdate";
        }
    }

    [BuiltInTask(Name, "Acquire step packages")]
    public static class AcquireStepPackages
    {
        public const string Name = "AcquireStepPackages";
    }

    [BuiltInTask(Name, "Send telemetry")]
    public static class SendTelemetry
    {
        public const string Name = "SendTelemetry";
    }

    [BuiltInTask(Name, "Send a support request")]
    public static class SendSupportRequest
    {
        public const string Name = "SendSupportRequest";
    }

    [BuiltInTask(Name, "Argo CD gateway health check")]
    public static class ArgoCDGatewayHealthCheck
    {
        public const string Name = "ArgoCDGatewayHealthCheck";
    }

    [BuiltInTask(Name, "Check pending pull request completion interruptions")]
    public static class CheckPendingPullRequestCompletionInterruptions
    {
        public const string Name = "CheckPendingPullRequestCompletionInterruptions";
    }

    [BuiltInTask(Name, "Clean up deleted spaces")]
    public static class DeleteSpaces
    {
        public const string Name = "DeleteSpaces";
    }

    [BuiltInTask(Name, "Synchronize external security groups")]
    public static class SynchronizeExternalSecurityGroupsForUsers
    {
        public const string Name = "SynchronizeExternalSecurityGroupsForUsers";
    }

    /// <summary>
    /// Tasks a person may queue through the task API that belong to one space: the API fills in
    /// or demands a space for them.
    /// </summary>
    public static string[] SpaceTasksThatCanBeQueuedByUsers() => new[]
    {
        Health.Name,
        Upgrade.Name,
        UpdateCalamari.Name,
        AdHocScript.Name,
        Retention.Name,
        TestAccount.Name,
        SynchronizeBuiltInPackageRepositoryIndex.Name,
        ExportProjects.Name,
        ImportProjects.Name,
        UpdateStepTemplateUsages.Name
    };

    /// <summary>
    /// Tasks that run for the whole server and so never carry a space.
    /// </summary>
    public static string[] SystemTasks() => new[]
    {
        Backup.Name,
        TestEmail.Name,
        TestPlatformHubAccount.Name,
        SystemIntegrityCheck.Name,
        SyncCommunityActionTemplates.Name,
        ConfigureLetsEncrypt.Name,
        MigrationImport.Name,
        MigrationPartialExport.Name,
        FailOrphanedTasks.Name,
        ProcessExternalFeedTriggers.Name,
        ProcessGitTriggers.Name,
        DeleteSpaces.Name,
        SynchronizeExternalSecurityGroupsForUsers.Name
    };

    /// <summary>
    /// Every task a person may queue through the task API: the space tasks above and the system
    /// tasks a person may start by hand.
    /// </summary>
    public static string[] TasksThatCanBeQueuedByUsers() => SpaceTasksThatCanBeQueuedByUsers()
        .Concat(new[]
        {
            Backup.Name,
            TestEmail.Name,
            TestPlatformHubAccount.Name,
            SystemIntegrityCheck.Name,
            SyncCommunityActionTemplates.Name,
            ConfigureLetsEncrypt.Name,
            MigrationImport.Name,
            MigrationPartialExport.Name
        })
        .ToArray();

    /// <summary>
    /// Tasks that count against the task cap and wait while it is full. Any task not named here is
    /// a system task that may start even when the node and its cluster are at their limit.
    /// </summary>
    public static string[] TasksThatMustExecuteInTaskCap() => new[]
    {
        Deploy.Name,
        RunbookRun.Name,
        Health.Name,
        Upgrade.Name,
        UpdateCalamari.Name,
        AdHocScript.Name
    };

    /// <summary>
    /// Tasks queued without a concurrency tag that may run side by side; every other task queued
    /// without one takes its own name as its tag, so tasks of that name run one at a time.
    /// </summary>
    public static string[] TasksThatCanRunConcurrently() => new[]
    {
        Deploy.Name,
        RunbookRun.Name,
        BulkDeployment.Name,
        Health.Name,
        Upgrade.Name,
        UpdateCalamari.Name,
        AdHocScript.Name,
        TestAccount.Name,
        TestPlatformHubAccount.Name,
        TestEmail.Name
    };

    public static bool IsHealthCheck(string taskName) => string.Equals(taskName, Health.Name, StringComparison.Ordinal);
}
