namespace Octopus.Core.Persistence
{
    /// <summary>
    /// Unknown is -1, and the numeric values 0 to 3 follow the referenced documentation, so do not
    /// renumber them.
    /// </summary>
    public enum ThrottlingMode
    {
        Unknown = -1,
        
        // See https://docs.microsoft.com/en-us/previous-versions/azure/azure-sql/database/monitor-tune-overview for more details about these modes
        NoThrottling = 0,
        RejectUpdateInsert = 1,
        RejectAllWrites = 2,
        RejectAll = 3,
    }
}
