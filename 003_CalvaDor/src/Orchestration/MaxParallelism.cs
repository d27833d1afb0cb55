using System;

namespace CalvaDor.Orchestration
{
    /// <summary>
    /// Default limits on how many things run at once, based on the server's processor count.
    /// </summary>
    public static class MaxParallelism
    {
        /// <summary>
        /// This field is not read-only, so any code can change it.
        /// </summary>
        public static int Unlimited = int.MaxValue;

        /// <summary>
        /// Represents the default for an intensive deployment task.
        /// </summary>
        /// <remarks>
        /// Intensive tasks are tasks that consume a single target, may
        /// have a lot of network activity or perform a lot of disk I/O.
        /// The default parallelism is set low, to avoid consuming too much
        /// network bandwidith and disk space on the agent. A user can still
        /// adjust this parallelism value upwards if they want to for a given deployment.
        /// </remarks>
        public static int DefaultForDeployment = 10;

        /// <summary>
        /// Represents the default for an intensive server task.
        /// </summary>
        /// <remarks>
        /// Intensive tasks are tasks that may consume a lot of network or disk
        /// I/O on the server. Ideal value could be adjusted up or down based on
        /// server hardware and type, but try to let one core spare by default.
        /// </remarks>
        public static int DefaultForIntensiveTasks;

        /// <summary>
        /// Represents the default for a mixed server task.
        /// </summary>
        /// <remarks>
        /// Tasks that may consume both web requests, disk and cpu resources on a server.
        /// Maximize the servers access in general, while still offering up a little bit of
        /// processing ability for other tasks.
        /// </remarks>
        public static int DefaultForMixedTasks;

        /// <summary>
        /// For example, 8 processors give 7 intensive and 16 mixed; 1 processor gives 1 and 2; 64
        /// give 16 and 32.
        /// </summary>
        static MaxParallelism()
        {
            var processorCount = Environment.ProcessorCount;
            DefaultForIntensiveTasks = Clamp(processorCount - 1, 1, 16);
            DefaultForMixedTasks = Clamp(processorCount * 2, 2, 32);
        }

        /// <summary>
        /// Assumes floor is not above ceiling; otherwise a value below floor returns floor even if
        /// it is above ceiling.
        /// </summary>
        static int Clamp(int x, int floor, int ceiling)
        {
            if (x < floor)
                return floor;
            if (x > ceiling)
                return ceiling;
            return x;
        }
    }
}
