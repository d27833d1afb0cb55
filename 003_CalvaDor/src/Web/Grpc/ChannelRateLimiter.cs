using System;
using System.Globalization;
using System.Threading;
using System.Threading.RateLimiting;
using System.Threading.Tasks;
using Grpc.Core;
using Microsoft.Net.Http.Headers;
using Octopus.Core.Properties;
using Octopus.FeatureToggles;
using Octopus.Observability;

namespace CalvaDor.Web.Grpc
{
    /// <summary>
    /// Chains a per-connection sliding window with one shared fixed window, so a call needs a
    /// permit from both.
    /// </summary>
    public class ChannelRateLimiter : IDisposable, IAsyncDisposable
    {
        readonly KubernetesMonitorRateLimitingFeatureToggle featureToggle;

        readonly PartitionedRateLimiter<ServerCallContext> limiter;

        /// <summary>
        /// Shared across all connections; with the 1s window the default allows 66 calls per second
        /// in total.
        /// </summary>
        public int TotalPerSecondPermitLimit { get; set; } = EnvironmentVariables.TryGetOrDefault(
            "OCTOPUS_Grpc_TotalPerSecondLimit",
            66);

        /// <summary>
        /// Set Total Window shorter than 10s as this better match the autoscaling interval.
        /// Can be set lower to wait in the queue for less time, depending on what the client can handle
        /// when using the custom TentacleClient
        /// </summary>
        public TimeSpan TotalFixedWindow { get; set; } = TimeSpan.FromSeconds(1);

        /// <summary>
        /// A single Tentacle should not allow more than X requests/s
        /// Please consult your Octopus representative if you need to raise it.
        /// </summary>
        public int PerConnectionPermitLimit { get; set; } = EnvironmentVariables.TryGetOrDefault(
            "OCTOPUS_Grpc_PerConnectionPerSecondLimit",
            33);

        /// <summary>
        /// With 4 segments the 1s window slides in 250ms steps, so per-connection permits come back
        /// gradually, not all at once.
        /// </summary>
        public TimeSpan PerConnectionSlidingWindowPeriod { get; set; } = TimeSpan.FromSeconds(1);

        public ChannelRateLimiter(KubernetesMonitorRateLimitingFeatureToggle featureToggle)
        {
            this.featureToggle = featureToggle;
            
            // Partitions by the HTTP connection id, so every call multiplexed on one connection
            // draws from the same budget.
            var connectionLimiter = PartitionedRateLimiter.Create<ServerCallContext, string>(callContext => RateLimitPartition
                .GetSlidingWindowLimiter(callContext.GetHttpContext().Connection.Id, _ =>
                    new SlidingWindowRateLimiterOptions
                    {
                        PermitLimit = PerConnectionPermitLimit,
                        Window = PerConnectionSlidingWindowPeriod,
                        QueueLimit = 0,
                        SegmentsPerWindow = 4
                    }));
            // Every call maps to the one empty-string key, so all connections share a single
            // bucket.
            var sharedLimiter = PartitionedRateLimiter.Create<ServerCallContext, string>(
                _ => RateLimitPartition.GetFixedWindowLimiter(
                    string.Empty,
                    _ => new FixedWindowRateLimiterOptions
                    {
                        PermitLimit = TotalPerSecondPermitLimit,
                        Window = TotalFixedWindow,
                        QueueLimit = 0
                    }));
            // Both limiters read the limit properties only when a partition is first created, so
            // later property changes may not reach partitions that already exist.
            limiter = PartitionedRateLimiter.CreateChained(connectionLimiter, sharedLimiter);
        }

        public async Task AcquireOrThrow(ServerCallContext context, CancellationToken cancellationToken)
        {
            // With the toggle off no permit is taken and every call passes.
            var areDynamicGrpcRateLimitsEnabled = await featureToggle.IsEnabled(cancellationToken);
            if (!areDynamicGrpcRateLimitsEnabled)
            {
                return;
            }

            // Fast path: returns without awaiting when both limiters grant a permit right away.
            if (limiter.AttemptAcquire(context).IsAcquired)
            {
                return;
            }

            // With QueueLimit 0 on both limiters this does not wait in a queue, so a refusal comes
            // back at once.
            var lease = await limiter.AcquireAsync(context, cancellationToken: cancellationToken);
            if (!lease.IsAcquired)
            {
                // ResourceExhausted with a Retry-After trailer tells the client to back off and
                // retry.
                var status = new Status(global::Grpc.Core.StatusCode.ResourceExhausted, "Too Many Requests");
                var trailers = new Metadata
                {
                    { 
                        // Ask Tentacle Client backs off before retrying
                        // It's a confusing API Contract (time to wait in seconds rather than time of request)
                        // Provides no jitter, Actual retry may be at the same time as next Total window open
                        // Retry time might be less than PerConnection window and will not be respected
                        HeaderNames.RetryAfter, 
                        // This is retryAfter per connection, but still it might be problematic
                        // We probably want to trigger the client retry after a timeout which backs off
                        // so it can open another connection if needed
                        PerConnectionSlidingWindowPeriod.TotalSeconds.ToString(CultureInfo.InvariantCulture)
                    }
                };

                throw new RpcException(status, trailers);
            }
        }

        public void Dispose()
        {
            limiter.Dispose();
        }

        public async ValueTask DisposeAsync()
        {
            await limiter.DisposeAsync();
        }
    }
}
