namespace Octopus.Core.RelationalStorage;

/// <summary>
/// Connection pool size needed to run the given number of concurrent tasks.
/// </summary>
public static class SqlConnectionMaxPoolSizeRecommender
{
    public static int RecommendMaxPoolSize(int taskLimit)
    {
        // Since each Task will need to process up to 3 queries at any one time, set the maximum pool size to be 3 times the task limit.
        // We don't expect to need more than this as we work through the task queue.
        // SQL MaxPoolSize is a 32-bit signed integer so whatever value we calculate below we must limit the result to be no more than int32.MaxValue.
        // int32.MaxValue / 3 = 715827882
        // So if we are checking whether taskLimit is smaller than int32.MaxValue, we must check taskLimit < 715827882 first as taskLimit * 3 would overflow
        // if this is the case and provide a negative value instead of the intended outcome.
        if (taskLimit < 715827882)
            return taskLimit * 3;

        return int.MaxValue;
    }
}
