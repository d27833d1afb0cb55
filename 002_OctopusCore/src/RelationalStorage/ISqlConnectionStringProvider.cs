/*
 * Builds a SQL connection string. The application name defaults to null and the retry count
 * defaults to one.
 */
#nullable disable
namespace Octopus.Core.RelationalStorage
{
    public interface ISqlConnectionStringProvider
    {
        public string GetConnectionString(string applicationName = null, int connectionRetryCount = 1);
    }
}
