namespace Octopus.Core.Resources;

/// <summary>
/// Task names that the task permission checks and task controllers compare a server task's Name
/// with; each is the name of the built-in task of the same name.
/// </summary>
public static class ServerTaskType
{
    public const string ConfigureLetsEncrypt = BuiltInTasks.ConfigureLetsEncrypt.Name;
    public const string MigrationImport = BuiltInTasks.MigrationImport.Name;
    public const string MigrationPartialExport = BuiltInTasks.MigrationPartialExport.Name;
    public const string TestPlatformHubAccount = BuiltInTasks.TestPlatformHubAccount.Name;
}
