namespace CalvaDor.Orchestration.ServerTasks
{
    /// <summary>
    /// The identity under which this server process's task runner owns server tasks: made once per
    /// process, so tasks owned by another process (or an earlier run of this one) are not picked up
    /// as this runner's own.
    /// </summary>
    public static class ServerTaskRunnerServerIdentity
    {
        public static ServerTaskRunnerIdentity Identity { get; } = new(Guid.NewGuid().ToString("N"));
    }

    public record ServerTaskRunnerIdentity(string Value);
}
