/*
 * Records unexpected conditions through Since(date).But(message). This captures a stack trace,
 * hands it with the date and message to every strategy added through AddStrategy, and returns a
 * response whose Throw raises ThisShouldNeverHappenException.
 */
using System.Collections.Immutable;
using Octopus.Core.Extensions;
using Octopus.Core.ShouldNeverHappen.Strategies;

namespace Octopus.Core.ShouldNeverHappen
{
    public static class ThisShouldNeverHappen
    {
        private static readonly object StrategiesLock = new();
        /// <summary>
        /// The list is immutable and swapped under the lock, so But reads a stable snapshot without
        /// locking while strategies are added.
        /// </summary>
        static ImmutableList<IThisShouldNeverHappenStrategy> strategies = ImmutableList.Create<IThisShouldNeverHappenStrategy>();

        public static void AddStrategy(IThisShouldNeverHappenStrategy newStrategy)
        {
            lock (StrategiesLock)
                strategies = strategies.Add(newStrategy);
        }

        public static ThisShouldNeverHappenSince Since(string date)
        {
            return new ThisShouldNeverHappenSince(date);
        }

        public class ThisShouldNeverHappenSince
        {
            readonly string date;

            internal ThisShouldNeverHappenSince(string date)
            {
                this.date = date;
            }

            public ThisShouldNeverHappenResponse But(string message)
            {
                // Captured here, so the trace begins at But.
                var stackTrace = new System.Diagnostics.StackTrace();
                strategies.Do(s => s.Write(date, message, stackTrace)).Done();

                return new ThisShouldNeverHappenResponse(message, date);
            }

            public class ThisShouldNeverHappenResponse
            {
                readonly string date;
                readonly string message;

                public ThisShouldNeverHappenResponse(string message, string date)
                {
                    this.message = message;
                    this.date = date;
                }

                public void Throw<TCausedBy>(TCausedBy causedBy)
                {
                    // Offender is the runtime type of causedBy, not TCausedBy, so a derived
                    // instance reports its own type.
                    throw new ThisShouldNeverHappenException(causedBy!.GetType(), message, date);
                }
            }
        }
    }
}
