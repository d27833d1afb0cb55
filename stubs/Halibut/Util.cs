// Stand-in for the Halibut remote-call library (outside code that no registry here serves): written from this program's calls.
namespace Halibut.Util
{
    public static class DelayWithoutException
    {
        /// <summary>Waits for the delay, or until the token is cancelled, without throwing on cancellation.</summary>
        public static async Task Delay(TimeSpan delay, CancellationToken cancellationToken)
        {
            try
            {
                await Task.Delay(delay, cancellationToken);
            }
            catch (OperationCanceledException)
            {
            }
        }
    }
}
