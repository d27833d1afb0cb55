/*
 * Stores a Serilog logger, received through the constructor, for use by this partial class.
 */
using Serilog;

namespace Octopus.Core.RelationalStorage.Caching
{
    public partial class FetchDataForTheFullTableCacheUsingDataVersionDiff : IFetchDataForTheFullTableCache
    {
        readonly ILogger logger;

        public FetchDataForTheFullTableCacheUsingDataVersionDiff(ILogger logger)
        {
            this.logger = logger;
        }
    }
}
