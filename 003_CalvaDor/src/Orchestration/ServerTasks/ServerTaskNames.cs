using Octopus.Core.Resources;

namespace CalvaDor.Orchestration.ServerTasks;

/// <summary>
/// The names under which ServerTaskFactory queues its tasks: each is the name of the built-in task
/// of that kind, so the task controllers registered under those names pick them up.
/// </summary>
public static class ServerTaskNames
{
    public const string AcquireStepPackages = BuiltInTasks.AcquireStepPackages.Name;
    public const string AutomaticDeprovisioningRules = BuiltInTasks.AutomaticDeprovisioningRules.Name;
    public const string ConfigureLetsEncrypt = BuiltInTasks.ConfigureLetsEncrypt.Name;
    public const string DeleteSpaces = BuiltInTasks.DeleteSpaces.Name;
    public const string Deploy = BuiltInTasks.Deploy.Name;
    public const string ExportProjects = BuiltInTasks.ExportProjects.Name;
    public const string FailOrphanedTasks = BuiltInTasks.FailOrphanedTasks.Name;
    public const string ImportProjects = BuiltInTasks.ImportProjects.Name;
    public const string MigrateGitRunbooks = BuiltInTasks.MigrateGitRunbooks.Name;
    public const string MigrationImport = BuiltInTasks.MigrationImport.Name;
    public const string MigrationPartialExport = BuiltInTasks.MigrationPartialExport.Name;
    public const string ProcessExternalFeedTriggers = BuiltInTasks.ProcessExternalFeedTriggers.Name;
    public const string ProcessGitTriggers = BuiltInTasks.ProcessGitTriggers.Name;
    public const string RecurringScheduledDeployments = BuiltInTasks.RecurringScheduledDeployments.Name;
    public const string Retention = BuiltInTasks.Retention.Name;
    public const string RunbookRun = BuiltInTasks.RunbookRun.Name;
    public const string SendSupportRequest = BuiltInTasks.SendSupportRequest.Name;
    public const string SendTelemetry = BuiltInTasks.SendTelemetry.Name;
    public const string Subscription = BuiltInTasks.Subscription.Name;
    public const string SynchronizeBuiltInPackageRepositoryIndex = BuiltInTasks.SynchronizeBuiltInPackageRepositoryIndex.Name;
    public const string SystemIntegrityCheck = BuiltInTasks.SystemIntegrityCheck.Name;
    public const string Upgrade = BuiltInTasks.Upgrade.Name;
}
