/*
 * Writes a should-never-happen report made of a date string, a message and a captured stack trace.
 */
using System.Diagnostics;

namespace Octopus.Core.ShouldNeverHappen.Strategies
{
    public interface IThisShouldNeverHappenStrategy
    {
        void Write(string date, string message, StackTrace stackTrace);
    }
}
