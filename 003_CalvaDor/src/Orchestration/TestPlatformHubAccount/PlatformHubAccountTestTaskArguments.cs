/*
 * Holds the single account identifier passed to a platform hub account test task, fixed at
 * construction.
 */
namespace CalvaDor.Orchestration.TestPlatformHubAccount
{
    public class PlatformHubAccountTestTaskArguments
    {
        public PlatformHubAccountTestTaskArguments(string accountId)
        {
            AccountId = accountId;
        }

        public string AccountId { get; }
    }
}
