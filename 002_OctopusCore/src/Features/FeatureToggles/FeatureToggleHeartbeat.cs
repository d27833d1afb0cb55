/*
 * Runs a background loop that checks a feature toggle on a fixed interval. StartAsync launches
 * Beat once without awaiting it. Beat returns at once unless the instance-level enable toggle is
 * on. Otherwise, every five seconds it evaluates the heartbeat toggle and, when that is enabled,
 * logs, writes the current UTC time to a temp file, bumps a shared counter and pushes the new
 * count into an unbounded channel. BeatCount reads the counter atomically, and GetBeatCountStream
 * wraps channel items as HeartbeatEvent objects.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using NodaTime;
using Octopus.Core.Infrastructure.Hosting;
using Octopus.Diagnostics;
using Octopus.Diagnostics.OpenTelemetry;
using Octopus.FeatureToggles;
using Octopus.Shared.Util;
using Octopus.Time;
using IClock = Octopus.Time.IClock;
using Serilog;

namespace Octopus.Core.Features.FeatureToggles
{
    public class HeartbeatEvent
    {
        public long Count { get; set; }
    }
    
    public class FeatureToggleHeartbeat: IOctopusHostedService
    {
        private readonly ILogger logger;
        private readonly EnableHeartbeatFeatureToggle enableHeartbeatFeatureToggle;
        private readonly HeartbeatFeatureToggle heartbeatFeatureToggle;
        private readonly IOctopusFileSystem fileSystem;
        
        private readonly IClock clock;
        
        /// <summary>
        /// Holds the running Beat task; a non-null value marks the service as started, so a second
        /// StartAsync throws.
        /// </summary>
        private Task workerTask;
        private long beatCount = 0;
        /// <summary>
        /// Unbounded, so writes in Beat do not wait on a slow or absent reader, and counts queue in
        /// memory until read. Each item goes to only one reader, so concurrent streams split the
        /// beats between them.
        /// </summary>
        private readonly Channel<long> beatChannel;

        public FeatureToggleHeartbeat(
            ILogger logger, 
            EnableHeartbeatFeatureToggle enableHeartbeatFeatureToggle, 
            HeartbeatFeatureToggle heartbeatFeatureToggle,
            IOctopusFileSystem fileSystem,
            IClock clock)
        {
            this.logger = logger;
            this.enableHeartbeatFeatureToggle = enableHeartbeatFeatureToggle;
            this.heartbeatFeatureToggle = heartbeatFeatureToggle;
            this.fileSystem = fileSystem;
            this.clock = clock;
            this.beatChannel = System.Threading.Channels.Channel.CreateUnbounded<long>();
        }
        
        /// <summary>
        /// Interlocked.Read gives an untorn 64-bit read even on 32-bit platforms, while Beat
        /// increments the field on another thread.
        /// </summary>
        public long BeatCount => Interlocked.Read(ref beatCount);

        public async IAsyncEnumerable<HeartbeatEvent> GetBeatCountStream([System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken=default)
        {
            await foreach (var beatCount in beatChannel.Reader.ReadAllAsync(cancellationToken))
            {
                yield return new()
                {
                    Count = beatCount
                };
            }
        }

        public async Task StartAsync(CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
            if (workerTask != null)
            {
                throw new InvalidOperationException(nameof(FeatureToggleHeartbeat) +
                                                    " has already been started. " +
                                                    nameof(StartAsync) + 
                                                    " should only be called once");
            }

            // Beat is not awaited; its task keeps running after StartAsync returns. It ends only
            // when the token passed here is cancelled, which makes Task.Delay or the channel write
            // throw OperationCanceledException.
            workerTask = Beat(cancellationToken);
        }

        public async Task Beat(CancellationToken cancellationToken)
        {
            // Clearing Activity.Current detaches the loop from whatever activity was current at
            // start. Each iteration's activity then begins a new trace instead of nesting under
            // the caller's.
            Activity.Current = null;
            
            // Read only once, before the loop; turning this toggle on or off afterwards does not
            // affect a running loop.
            if (!enableHeartbeatFeatureToggle.IsEnabled)
            {
                // We have been disabled
                await Task.CompletedTask;
                return;
            }

            while (true)
            {
                {
                    // The surrounding block ends the activity before the delay, so it covers only
                    // the check and the write, not the five-second wait.
                    using var activity = ActivitySources.Default.StartActivity($"{nameof(FeatureToggleHeartbeat)}");
                    if (await heartbeatFeatureToggle.IsEnabled(cancellationToken))
                    {
                        logger.Information("Feature toggle {FeatureName} is heart-beating", heartbeatFeatureToggle.Slug);

                        // The same file is overwritten on every beat with a round-trip ("O")
                        // timestamp, so it holds only the latest beat time.
                        fileSystem.WriteAllText(Path.Combine(Path.GetTempPath(), "FeatureToggleHeartbeat.txt"), clock.GetUtcTime().ToString("O"));

                        // The count is incremented before it is written, so the channel receives
                        // 1, 2, 3 and so on in order. The local shadows the field name.
                        var beatCount = Interlocked.Increment(ref this.beatCount);
                        await beatChannel.Writer.WriteAsync(beatCount, cancellationToken);
                    }
                }
                
                // The delay runs on every iteration, including when the heartbeat toggle is off,
                // so evaluation happens about every five seconds either way.
                await Task.Delay(5000, cancellationToken);
            }
        }


        public async Task StopAsync(CancellationToken cancellationToken)
        {
            // Stopping does nothing here; the loop ends only through the token given to
            // StartAsync.
            await Task.CompletedTask;
        }
        
    }
}
