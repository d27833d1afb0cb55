/*
 * Exception that carries the offending type and the date passed to Since alongside its message.
 */
namespace Octopus.Core.ShouldNeverHappen
{
    public class ThisShouldNeverHappenException(Type offender, string message, string date) : Exception(message)
    {
        public Type Offender { get; } = offender;
        public string Since { get; } = date;
    }
}
