namespace Octopus.Core.Model.ServerTasks;

/// <summary>
/// Names for hand-written SQL over server tasks.
/// </summary>
public static class ServerTasksSqlFields
{
    public static readonly string TableName = global::Octopus.Core.Persistence.TableName.For<ServerTask>();
}
