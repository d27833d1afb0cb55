/*
 * Treats ObjectDisposedException, IOException (including subclasses such as FileNotFoundException)
 * and TimeoutException as transient for server log storage, shared through the single Instance;
 * any other exception is not.
 */
using System;
using System.IO;
using Nevermore.Transient;

namespace CalvaDor.Orchestration.Logging
{
    internal class ServerLogStorageTransientErrorDetectionStrategy : ITransientErrorDetectionStrategy
    {
        public static readonly ServerLogStorageTransientErrorDetectionStrategy Instance =
            new ServerLogStorageTransientErrorDetectionStrategy();

        public bool IsTransient(Exception ex)
        {
            return ex is ObjectDisposedException || ex is IOException || ex is TimeoutException;
        }
    }
}
