namespace Octopus.Core.Startup
{
    /// <summary>
    /// Counts from when startup completed, not from process launch, so startup time is excluded.
    /// </summary>
    public interface IStartInformation
    {
        /// <summary>
        /// The length of time since we completed startup.
        /// </summary>
        TimeSpan TimeSinceCalvaDorStarted { get;}
    }
}
