/*
 * Records a trace message built from a format string and arguments.
 */
namespace Octopus.Core.Util
{
    public interface ITraceBuffer
    {
        void Trace(string messageFormat, params object[] args);
    }
}
