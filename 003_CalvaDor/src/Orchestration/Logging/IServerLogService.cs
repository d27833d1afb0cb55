namespace CalvaDor.Orchestration.Logging
{
    public interface IServerLogService
    {
        /// <summary>
        /// Returns the log file path for a root correlation id.
        /// </summary>
        string GetFilePath(string rootCorrelationId);
        string LogsRoot { get; }
    }
}
