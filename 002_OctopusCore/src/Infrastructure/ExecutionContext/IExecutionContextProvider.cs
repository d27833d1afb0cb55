namespace Octopus.Core.Infrastructure.ExecutionContext
{
    /// <summary>
    /// Holds a text label describing the work currently running.
    /// </summary>
    public interface IExecutionContextProvider
    {
        /// <summary>
        /// Retrieves the current execution context. If no execution has been set, this will
        /// throw an exception currently.
        /// </summary>
        string Context { get; }
        
        /// <summary>
        /// Set the current execution context. Once this has been set, it can be retrieved via <see cref="Context"/>
        /// </summary>
        void SetContext(string newContext);

        /// <summary>
        /// Appends <paramref name="newContext"/> to the existing context (if a context exists)
        /// </summary>
        void AppendContext(string newContext);
    }
}
