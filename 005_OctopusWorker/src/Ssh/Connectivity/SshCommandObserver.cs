/*
 * Runs SSH commands and SFTP transfers through SSH.NET by starting each asynchronous operation and
 * polling it on the calling thread, sleeping between polls, until it is done. The task's
 * cancellation token is captured once at construction and checked on every poll. Commands are
 * cancelled and an OperationCanceledException is thrown, while transfers set the cancel flag on
 * their async result. Downloads and uploads go through PerformRequestWithRetry, which reconnects
 * and retries when the error message reports a dropped client or channel. Progress callbacks
 * receive whole percentages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Halibut;
using Octopus.Diagnostics;
using Octopus.Shared.Diagnostics;
using Octopus.Shared.Tasks;
using Renci.SshNet;
using Renci.SshNet.Common;
using Renci.SshNet.Sftp;

namespace Octopus.Worker.Ssh.Connectivity
{
    /// <summary>
    /// SshNet SshCommands use AsyncResult internally to handle sending and receiving data.
    /// It's important that we haven't completed the execution AND that we have more data coming
    /// in order to tell if we have finished the script.
    /// </summary>
    public class SshCommandObserver
    {
        /// <summary>
        /// This counts retries after the first attempt, so one request runs at most four times.
        /// </summary>
        private const int MaxRetryCount = 3;

        private const string ClientNotConnectedExceptionMessge = "Client not connected.";
        private const string ChannelClosedExceptionMessage     = "Channel was closed.";

        /// <summary>
        /// These are matched as substrings of an SshException message to decide that a failure is a
        /// dropped connection worth retrying.
        /// </summary>
        private static readonly List<string> TransientExceptionMessages = new List<string>
        {
            ClientNotConnectedExceptionMessge,
            ChannelClosedExceptionMessage
        };
        private readonly CancellationToken token;
        
        readonly ILog log = Log.Octopus();

        public SshCommandObserver(ITaskContext taskContext)
        {
            token = taskContext.CancellationToken;
        }

        /// <summary>
        /// Returns the command's exit status and passes output lines to the callbacks as they
        /// arrive; a stream whose callback is null is never read.
        /// </summary>
        public virtual int ReadUntilComplete(SshClient client, string commandText, Action<string> stdOutReadLine = null, Action<string> stdErrReadLine = null)
        {
            if (!client.IsConnected) client.Connect();
            // A null or empty command is not sent and reports exit status 0, though the client has
            // already been connected.
            if (string.IsNullOrEmpty(commandText))
            {
                return 0;
            }

            using(var command = client.CreateCommand(commandText))
            {
                var asyncResult = command.BeginExecute();
                command.OutputStream.Flush();
                command.ExtendedOutputStream.Flush();

                using (var outputStreamReader = new StreamReader(command.OutputStream))
                using (var errorStreamReader = new StreamReader(command.ExtendedOutputStream))
                {
                    // The loop continues after the command completes while either stream that has
                    // a callback still has unread data, so trailing output is still delivered.
                    while (!asyncResult.IsCompleted || CanRead(outputStreamReader, stdOutReadLine) || CanRead(errorStreamReader, stdErrReadLine))
                    {
                        // The command is cancelled on the remote side before the exception is
                        // thrown, and the using blocks then dispose the readers and the command.
                        if (token.IsCancellationRequested)
                        {
                            command.CancelAsync();
                            token.ThrowIfCancellationRequested();
                        }

                        // since the stdout or stderr ssh-net stream doesn't  block until data comes in, we end up in a faster-than-you-can-say-99%-CPU-usage
                        // infinite loop unless we explicitly sleep.
                        //
                        // keeping this sleep short for stdout is roughly equivalent to calling something like tail -f
                        // once we've closed off stdout and are reading stderr we no longer need to keep the sleep so short.
                        var readLine = Read(outputStreamReader, stdOutReadLine) || Read(errorStreamReader, stdErrReadLine);
                        // stderr is read only in a pass where stdout yielded no line; a non-empty
                        // line shortens the wait to 10 ms, and otherwise the wait is 200 ms.
                        Thread.Sleep(readLine ? 10 : 200);
                    }
                }

                // This point is reached only once IsCompleted is true and the streams with
                // callbacks are drained.
                command.EndExecute(asyncResult);

                return command.ExitStatus;
            }
        }

        /// <summary>
        /// SshNet SftpClients use AsyncResults internally to handle sending and receiving data. It's important we wait for the
        /// client to be finished uploading AND downloading in order to ensure we have finished the task
        /// </summary>
        /// <param name="client"></param>
        /// <param name="remotePath"></param>
        /// <param name="totalLength"></param>
        /// <param name="progress"></param>
        /// <returns>A (Stream) Datastream Stream enumerator containing the result from the SFTP download. It must be consumed before the next download and must be consumed on the same thread</returns>
        public virtual DataStream DownloadStreamUntilComplete(SftpClient client, string remotePath, long totalLength, Action<int> progress = null)
            => PerformRequestWithRetry(client, () => PerformDownload(client, remotePath, totalLength, progress));

        /// <summary>
        /// SshNet SftpClients use AsyncResults internally to handle sending and receiving data. It's important we wait for the
        /// client to be finished uploading AND downloading in order to ensure we have finished the task
        /// </summary>
        /// <param name="client"></param>
        /// <param name="remotePath"></param>
        /// <param name="upload"></param>
        /// <param name="progress"></param>
        /// <returns>The number of bytes uploaded</returns>
        public virtual long UploadStreamUntilComplete(SftpClient client, string remotePath, DataStream upload, Action<int> progress = null)
            => PerformRequestWithRetry(client, () => PerformUpload(client, remotePath, upload, progress));

        /// <summary>
        /// In case the connection has been dropped, this method retries on a limited set of exceptions.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="client"></param>
        /// <param name="action"></param>
        /// <param name="attemptCount"></param>
        /// <returns></returns>
        T PerformRequestWithRetry<T>(SftpClient client, Func<T> action, int attemptCount = 0)
        {
            // This check also runs on every retry, which is how a dropped client is reconnected
            // before the next attempt.
            if (!client.IsConnected) client.Connect();

            try
            {
                return action();
            }
            catch (SshException exception)
            {
                // With attemptCount starting at 0, retries happen at counts 0, 1 and 2; the
                // failure at count 3 is rethrown, as is any SshException with another message.
                if (TransientExceptionMessages.Exists(m => exception.Message.Contains(m)) && attemptCount < MaxRetryCount)
                {
                    log.Warn("SFTP connection lost. Reconnecting and attempting again.");
                    return PerformRequestWithRetry(client, action, ++attemptCount);
                }

                throw;
            }
        }

        DataStream PerformDownload(SftpClient client, string remotePath, long totalLength, Action<int> progress = null)
        {
            var memoryStream = new MemoryStream();
            // The completion callback sets this event.
            var wait = new ManualResetEvent(false);

            var result = (SftpDownloadAsyncResult)client.BeginDownloadFile(remotePath, memoryStream, sync =>
            {
                wait.Set();
            }, null, null);

            while (!result.IsCompleted)
            {
                if (progress != null && totalLength > 0)
                {
                    // This is the share of bytes so far, for example 512 of 2048 gives 25; it is
                    // skipped when totalLength is not positive.
                    progress.Invoke((int)((result.DownloadedBytes / (double)totalLength) * 100));
                }
                // Cancellation is handed to SSH.NET by setting this flag on every poll rather than
                // by throwing here.
                result.IsDownloadCanceled = token.IsCancellationRequested;
                Thread.Sleep(200);
            }

            client.EndDownloadFile(result);

            // Waiting after EndDownloadFile makes sure the completion callback has run before the
            // stream is returned.
            wait.WaitOne();

            // Progress is reported once more after the loop so the caller sees the final
            // percentage.
            if (progress != null && totalLength > 0)
            {
                progress.Invoke((int)((result.DownloadedBytes / (double)totalLength) * 100));
            }

            return DataStream.FromStream(memoryStream);
        }

        long PerformUpload(SftpClient client, string remotePath, DataStream upload, Action<int> progress)
        {
            var uploadSize = 0L;

            // The upload runs inside the receiver's Read callback, so the file stream is open for
            // the whole transfer; uploadSize is carried out through the closure.
            upload.Receiver().Read(fileStream =>
            {
                var fileLength = fileStream.Length;

                var result = (SftpUploadAsyncResult)client.BeginUploadFile(
                    fileStream,
                    remotePath.Replace("$HOME/", ""),
                    true,
                    null,
                    null,
                    null);

                while (!result.IsCompleted)
                {
                    if (progress != null && fileLength > 0)
                    {
                        progress((int)((result.UploadedBytes / (double)fileLength) * 100));
                    }

                    result.IsUploadCanceled = token.IsCancellationRequested;
                    Thread.Sleep(200);
                }

                client.EndUploadFile(result);

                uploadSize = (long)result.UploadedBytes;
            });

            // 100 is reported whenever a callback is given, even if the loop never reported any
            // progress.
            if (progress != null)
            {
                progress(100);
            }

            return uploadSize;
        }

        bool CanRead(StreamReader stream, Action<string> outputLine)
        {
            // A stream counts as readable only when a callback will consume its lines and it is
            // not at its end.
            return outputLine != null && !stream.EndOfStream;
        }

        bool Read(StreamReader stream, Action<string> outputLine)
        {
            if (!CanRead(stream, outputLine)) return false;

            var line = stream.ReadLine();
            outputLine(line);

            // An empty line is still passed on but counts as no data, so the caller sleeps the
            // longer 200 ms after it.
            return line != string.Empty;
        }
    }
}
