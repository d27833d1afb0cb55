namespace Octopus.Core.Infrastructure.SqlMaintenance
{
    /// <summary>
    /// SQL Server releases by the major version number the server reports for them.
    /// </summary>
    public enum KnownSqlMajorVersion
    {
        SqlServer2012 = 11,
        SqlServer2017 = 14
    }
}
