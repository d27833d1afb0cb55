/*
 * Exposes diagnostics about the running server process, with each value computed when it is read.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using Octopus.Data.Model;

namespace Octopus.Core.Model.Server
{
    public class SystemInfo : IId, ICanBePersisted
    {
        /// <summary>
        /// Captured once when the instance is created, and reused by ThreadCount and Uptime.
        /// </summary>
        readonly Process process = Process.GetCurrentProcess();

        public string Id => "systeminfo-calvador";

        public string Version => Properties.OctopusApplication.VersionString;

        public string OSVersion => RuntimeInformation.OSDescription;

        public long WorkingSetBytes => Environment.WorkingSet;

        public string ClrVersion => RuntimeInformation.FrameworkDescription;

        public int ThreadCount => process.Threads.Count;

        public int MinThreadPoolCount
        {
            get
            {
                ThreadPool.GetMinThreads(out int worker, out int io);
                // Returns only the worker-thread minimum; the IO minimum is discarded.
                return worker;
            }
        }

        /// <summary>
        /// Truncated to whole seconds, so 90.7 seconds elapsed gives 00:01:30.
        /// </summary>
        public TimeSpan Uptime => TimeSpan.FromSeconds((int)(DateTime.Now - process.StartTime).TotalSeconds);
    }
}
