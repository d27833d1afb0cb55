/*
 * Runs remote commands and SFTP transfers while streaming their output and honouring cancellation.
 * ReadUntilComplete starts a command asynchronously and polls stdout and stderr, passing lines to
 * callbacks in batches. It also collects service messages from stdout so that on cancellation it
 * can read a host pid and kill that process group. Uploads and downloads go through
 * PerformRequestWithRetry, which reconnects the SFTP client when needed and retries transient
 * failures. The transfer loops poll every 200 ms and use CancellationEnforcer to give a cancelled
 * transfer up to five seconds before throwing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Halibut;
using JetBrains.Annotations;
using Octopus.Diagnostics;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.Immediate;
using Octopus.Core.Extensions;
using Octopus.Core.Util;
using Octopus.Core.Orchestration.Targets.Scripting;
using CalvaDor.Orchestration.Targets.Scripting;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using Polly;
using Renci.SshNet.Common;
using SshException = Renci.SshNet.Common.SshException;

namespace CalvaDor.Orchestration.Targets.Ssh.Connectivity
{
    public class SshCommandObserver : ISshCommandObserver
    {
        /// <summary>
        /// Sets how many lines one callback batch holds. A batch may grow by up to
        /// MaximumLineOverflowForServiceMessages, to 1020 lines, so a service message that is still
        /// open can be finished in the same batch.
        /// </summary>
        public const int MaximumLinesPerBatch = 1000;
        public const int MaximumLineOverflowForServiceMessages = 20;
        
        /// <summary>
        /// Connects first if needed. An empty command returns 0 without running anything. The loop
        /// keeps going while the command runs or while a stream that has a callback still has
        /// unread data. A stream with no callback is never read. The result is the command's exit
        /// status.
        /// </summary>
        public virtual int ReadUntilComplete(ISshClient client, string commandText, CancellationToken cancellationToken,
                                             [CanBeNull] Action<IReadOnlyList<string>> stdOutReadLine = null,
                                             [CanBeNull] Action<IReadOnlyList<string>> stdErrReadLine = null)
        {
            if (!client.IsConnected)
                client.Connect();

            if (string.IsNullOrEmpty(commandText))
            {
                return 0;
            }
            
            using (var command = client.CreateCommand(commandText))
            {
                var asyncResult = command.BeginExecute();
                command.OutputStream.Flush();
                command.ExtendedOutputStream.Flush();
                var serviceMessages = new List<ServiceMessage>();
                
                using (var stdOut = new StreamReader(command.OutputStream))
                using (var stdErr = new StreamReader((command.ExtendedOutputStream)))
                {
                    // Starts true, so the first pass sleeps 0 ms. After that it records whether
                    // the previous pass read any lines. Busy output is drained without delay, and
                    // idle streams are polled every 200 ms.
                    var shouldSleep = true;
                    
                    while (!asyncResult.IsCompleted ||
                           HasSomethingToRead(stdOut, stdOutReadLine) ||
                           HasSomethingToRead(stdErr, stdErrReadLine))
                    {
                        Thread.Sleep(shouldSleep ? 0 : 200);

                        if (cancellationToken.IsCancellationRequested)
                        {
                            // Takes the pid from the first HostPid service message seen on stdout.
                            // If there is no such message, or its value is not an integer, no kill
                            // is attempted and only the command itself is cancelled.
                            var pid = serviceMessages.FirstOrDefault(m =>
                                    m.Name == BootstrapperServiceMessages.HostPid.MessageName)
                                ?.GetValue(BootstrapperServiceMessages.HostPid.PropertyName);
                            
                            int? pidValue = int.TryParse(pid, out var pidInt) ? pidInt : null;
                            
                            if (pidValue != null)
                            {
                                TryCancelScript(pidValue.Value, client);
                            }

                            // Cancels the command, then throws OperationCanceledException. The
                            // using block still disposes the command.
                            command.CancelAsync();
                            cancellationToken.ThrowIfCancellationRequested();
                        }

                        // Checked on every pass, so a dropped connection ends the loop with
                        // SshConnectionException.
                        if (!client.IsConnected)
                        {
                            throw new SshConnectionException("Connection to the target has been lost while attempting to read");
                        }

                        // Because of the short-circuit, stderr is read only on a pass where stdout
                        // delivered nothing. Only stdout lines are scanned for service messages.
                        shouldSleep = Read(stdOut, stdOutReadLine, serviceMessages.Add) || Read(stdErr, stdErrReadLine);
                    }

                    command.EndExecute(asyncResult);
                }

                return command.ExitStatus;
            }
        }

        /// <summary>
        /// Runs a bash script whose kill -- -pid signals the whole process group of that pid. Line
        /// endings are converted to Unix form before it is sent. It returns whether the kill exited
        /// with 0.
        /// </summary>
        bool TryCancelScript(int pid, ISshClient client)
        {
            var script = @$"#!/bin/bash
                kill -- -{pid}".EnsureUnixLineEndings();

            using var cancelCommand = client.CreateCommand(script);
            cancelCommand.Execute();
            return cancelCommand.ExitStatus == 0;
        }

        public virtual async Task<DataStream> DownloadStreamUntilComplete(
            ISftpClient client,
            string remotePath,
            long totalLength,
            ITaskLog taskLog,
            CancellationToken cancellationToken,
            Action<int>? progress = null)
        {
            // Each retry calls PerformDownload again, which starts a new in-memory download from
            // the beginning.
            return await PerformRequestWithRetry(
                    client,
                    async token => await PerformDownload(client, remotePath, totalLength, progress, token),
                    taskLog,
                    cancellationToken);
        }

        public virtual async Task<long> UploadStreamUntilComplete(
            ISftpClient client,
            string remotePath,
            DataStream upload,
            ITaskLog taskLog,
            CancellationToken cancellationToken,
            Action<int>? progress = null)
        {
             return await PerformRequestWithRetry(
                client,
                async token => await PerformUpload(client, remotePath, upload, progress, token),
                taskLog,
                cancellationToken);
        }
        
        /// <summary>
        /// WaitAndRetryAsync(4) allows up to five attempts on exceptions that IsTransient accepts.
        /// Each attempt reconnects the SFTP client if it is disconnected, then runs the action with
        /// the caller's token. Any other failure, or the last one, reaches the caller.
        /// </summary>
        async Task<T> PerformRequestWithRetry<T>(ISftpClient client, Func<CancellationToken, Task<T>> action, ITaskLog taskLog, CancellationToken cancellationToken)
        {
            var retryPolicy = Policy.Handle<Exception>(SshTransientErrorDetectionStrategy.IsTransient)
                .WaitAndRetryAsync(4, RetryPolicyHelpers.DefaultExponentialBackoffDelay, (ex, _, _) =>
                {
                    taskLog.Warn("SFTP connection lost. Reconnecting and attempting again.");
                    taskLog.Verbose(ex);

                });

            return await retryPolicy.ExecuteAsync(async () =>
            {
                if (!client.IsConnected)
                {
                    taskLog.Verbose("Attempting to re-establish SFTP connection");
                    client.Connect();
                }

                return await action(cancellationToken);
            });
        }

        static async Task<DataStream> PerformDownload(ISftpClient client, string remotePath, long totalLength, Action<int>? progress, CancellationToken cancellationToken)
        {
            // The whole file is buffered in memory. The event is set by the completion callback so
            // the final wait knows that writing has finished.
            var downloadStream = new MemoryStream();
            var wait = new ManualResetEvent(false);
            var cancellationEnforcer = new CancellationEnforcer("File download");

            var downloadResult = client.BeginDownloadFile(
                remoteFilePath: remotePath,
                output: downloadStream,
                asyncCallback: _ => wait.Set());

            while (!downloadResult.IsCompleted)
            {
                cancellationEnforcer.EnforceCancellationRequest(cancellationToken);

                // Progress is a whole-number percentage. For example, 512 of 2048 bytes gives 25.
                // It is skipped when totalLength is zero or negative, which avoids dividing by
                // zero.
                if (progress != null && totalLength > 0)
                {
                    progress((int)((double)downloadResult.DownloadedBytes / totalLength * 100));
                }

                // Copies the token's state into the transfer on each pass, so SSH.NET stops the
                // download once cancellation is requested.
                downloadResult.IsDownloadCanceled = cancellationToken.IsCancellationRequested;
                await Task.Delay(200, cancellationToken);
            }

            // Waits for the completion callback after EndDownloadFile, so the buffer is complete
            // before it is wrapped and the final progress is reported.
            client.EndDownloadFile(downloadResult);
            wait.WaitOne();
            if (progress != null && totalLength > 0)
            {
                progress((int)((double)downloadResult.DownloadedBytes / totalLength * 100));
            }
            
            return DataStream.FromStream(downloadStream);
        }
        
        /// <summary>
        /// Gets the upload as a stream through the DataStream receiver and takes its Length as the
        /// total. A "$HOME/" part is removed from the path, so "$HOME/app/run.sh" becomes
        /// "app/run.sh". An existing remote file is overwritten. The method returns the number of
        /// bytes uploaded and reports 100% afterwards.
        /// </summary>
        static async Task<long> PerformUpload(ISftpClient client, string remotePath, DataStream upload, Action<int>? progress, CancellationToken cancellationToken)
        {
            var uploadSize = 0L;
            
            await upload.Receiver().ReadAsync(async (fileStream, token) =>
            {
                var totalLength = fileStream.Length;
                var cancellationEnforcer = new CancellationEnforcer("File upload");

                var uploadResult = client.BeginUploadFile(
                    input: fileStream,
                    remoteFilePath: remotePath.Replace("$HOME/", ""),
                    canOverride: true);
 
                while (!uploadResult.IsCompleted)
                {
                    cancellationEnforcer.EnforceCancellationRequest(token);
                    progress?.Invoke((int)((double)uploadResult.UploadedBytes / totalLength * 100));
                    uploadResult.IsUploadCanceled = token.IsCancellationRequested;

                    await Task.Delay(200, token);
                }

                client.EndUploadFile(uploadResult);
                uploadSize = (long)uploadResult.UploadedBytes;
                
            }, cancellationToken);

            progress?.Invoke(100);
            return uploadSize;
        }

        /// <summary>
        /// Returns false when there is no callback, so output nobody asked for is left unread.
        /// NotNullWhen(true) tells the compiler that the callback is not null when this returns
        /// true.
        /// </summary>
        bool HasSomethingToRead(StreamReader stream, [NotNullWhen(true)] Action<IReadOnlyList<string>>? outputCallback) =>
            outputCallback != null && !stream.EndOfStream;

        /// <summary>
        /// Reads lines until the stream has no more ready or the batch limit is reached, then hands
        /// the whole batch to the callback at once. Lines from a line starting with the
        /// service-message prefix up to one ending in "]" are also fed to a new parser for this
        /// call. Example: at 1000 lines with a message still open, reading goes on until it closes
        /// or 1020 lines are read. The return value is whether anything was delivered.
        /// </summary>
        bool Read(StreamReader stream, Action<IReadOnlyList<string>> outputCallback, Action<ServiceMessage>? serviceMessageCallback = null)
        {
            if (!HasSomethingToRead(stream, outputCallback)) return false;

            var lines = new List<string>();
            var serviceMessageParser = new ServiceMessageParser(_ => { }, message => serviceMessageCallback?.Invoke(message));
            var serviceMessageInProgress = false;

            do
            {
                var line = stream.ReadLine();
                lines.Add(line!);

                if (IsStartOfServiceMessage(line))
                {
                    serviceMessageInProgress = true;
                }

                if (serviceMessageInProgress)
                {
                    var isEndOfServiceMessage = IsEndOfServiceMessage(line);
                    // The newline is put back between the lines of a multi-line message, but not
                    // after its closing line.
                    serviceMessageParser.Append(isEndOfServiceMessage ? line! : line + "\n");
                    serviceMessageInProgress = !isEndOfServiceMessage;
                }

            } while (HasSomethingToRead(stream, outputCallback) && !ShouldStopReading());
            
            if (lines.Count == 0) return false;

            outputCallback(lines);
            return true;

            bool ShouldStopReading()
            {
                return lines.Count >= MaximumLinesPerBatch && 
                       (!serviceMessageInProgress || lines.Count >= MaximumLinesPerBatch + MaximumLineOverflowForServiceMessages);
            }
        }

        static bool IsStartOfServiceMessage(string? line) => line.StartsWith("##octopus");

        static bool IsEndOfServiceMessage(string? line) => line.EndsWith("]");

        /// <summary>
        /// Gives a cancelled transfer a grace period. The first time it sees cancellation, it
        /// records the time and returns. Later calls throw only once more than five seconds have
        /// passed. For example, cancel at t=0, return at t=3, throw at t=6. DateTimeOffset
        /// subtraction compares instants, so Now against UtcNow gives the correct gap.
        /// </summary>
        class CancellationEnforcer
        {
            readonly string operation;
            DateTimeOffset? cancellationRequestedAt;

            public CancellationEnforcer(string operation)
            {
                this.operation = operation;
            }

            public void EnforceCancellationRequest(CancellationToken cancellationToken)
            {
                if (!cancellationToken.IsCancellationRequested)
                    return;

                if (!cancellationRequestedAt.HasValue)
                {
                    // Note: We can't use the existing cancellation Token to throw as it's already been cancelled
                    // But we can wait some time before cancelling here, to give the command a chance to naturally
                    // complete and close out the IAsyncResult on its own (without errors being thrown).
                    cancellationRequestedAt = DateTimeOffset.Now;
                    return;
                }

                if (!CancellationRequestIsStale(cancellationRequestedAt.Value))
                    return;
                
                throw new OperationCanceledException($"{operation} was canceled", cancellationToken);
            }

            static bool CancellationRequestIsStale(DateTimeOffset cancellationRequestedAt) =>
                DateTimeOffset.UtcNow - cancellationRequestedAt > TimeSpan.FromSeconds(5);
        }
    }
}
