/*
 * Returns the maximum SQL connection pool size. Nullable annotations are disabled in this file.
 */
#nullable disable
namespace Octopus.Core.RelationalStorage
{
    public interface ISqlConnectionMaxPoolSizeProvider
    {
        int GetMaxPoolSize();
    }
}
