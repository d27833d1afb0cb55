namespace Octopus.Core.Persistence
{
    /// <summary>
    /// Values keep the numbering from the source comment, and Unknown sits at -1 so it cannot clash
    /// with a real value.
    /// </summary>
    public enum ThrottledResourceType
    {
        Unknown = -1,
        
        // Source: https://azure.microsoft.com/en-us/blog/announcing-general-availability-of-azure-sql-database-always-encrypted-dynamic-data-masking-and-more/
        PhysicalDatabaseSpace = 0,
        PhysicalLogSpace = 1,
        LogWriteIoDelay = 2,
        DataReadIoDelay = 3,
        Cpu = 4,
        DatabaseSize = 5,
        // SQL's internal transaction_log failure feedback control wants space reclaimed
        Internal = 6,
        // obsolete, will never be used
        WorkerThreads = 7
    }
}
