/*
 * Declares Pulse and Pause operations keyed by string, plus Dispose. Pause takes its timeout
 * either as milliseconds or as a TimeSpan.
 */
using System;

namespace CalvaDor.Orchestration
{
    public interface IBlockingThreadCoordinator
    {
        void Pulse(string key);
        void Pause(string key, int millsecondsTimeout);
        void Pause(string key, TimeSpan millsecondsTimeout);
        void Dispose();
    }
}
