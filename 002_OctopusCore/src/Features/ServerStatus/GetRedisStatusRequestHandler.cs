/*
 * Builds the Redis status resource for the server status API as three flags, where each check runs
 * only if the one before it succeeded: enabled, then configured, then reachable. Both later checks
 * run a unit of work that is given a RedisFacade. The first check does nothing with the facade, so
 * it tests only whether one can be provided. The second check reads a key through the facade. Any
 * exception, including cancellation, is caught and turns the flag false rather than failing the
 * request.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Halibut.Queue.Redis.RedisHelpers;
using Octopus.Core.Features.Communications;
using Octopus.Core.Features.ServerStatus.MessageContracts;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Resources;
using Octopus.Core.Routes;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ServerStatus
{
    class GetRedisStatusRequestHandler : IHandleRequest<GetRedisStatusRequest, GetRedisStatusResponse>
    {
        readonly IUnitOfWorkExecutor unitOfWorkExecutor;
        readonly RedisPRQFeatureToggle redisPRQFeatureToggle;

        public GetRedisStatusRequestHandler(IUnitOfWorkExecutor unitOfWorkExecutor, RedisPRQFeatureToggle redisPRQFeatureToggle)
        {
            this.unitOfWorkExecutor = unitOfWorkExecutor;
            this.redisPRQFeatureToggle = redisPRQFeatureToggle;
        }

        public async Task<GetRedisStatusResponse> Handle(GetRedisStatusRequest request, CancellationToken cancellationToken)
        {
            var links = Route.Api.ForSystem().ServerStatus;

            var resource = new RedisStatusResource
            {
                Links = LinkCollection.Self(links.Redis).Add("Index", links.Index)
            };

            // The feature toggle alone decides IsEnabled; when it is off, neither Redis check runs
            // and both later flags stay false.
            resource.IsEnabled = redisPRQFeatureToggle.IsEnabled;
            resource.IsConfigured = false;
            if (resource.IsEnabled)
            {
                // We are configured if we can create a redis client
                // We can throw in the case where the server is down.
                try
                {
                    // The body awaits only a completed task, so success here means the unit of
                    // work could run with a RedisFacade, not that any Redis command worked.
                    await unitOfWorkExecutor.Execute<RedisFacade>(
                        async (redisFacade, ct) =>
                        {
                            await Task.CompletedTask;
                        },
                        cancellationToken
                    );
                    resource.IsConfigured = true;
                }
                catch (Exception)
                {
                    resource.IsConfigured = false;
                }
            }

            // Reset first so a request whose toggle is off, or whose facade could not be obtained,
            // reports unreachable without attempting a read.
            resource.IsReachable = false;
            if (resource.IsConfigured)
            {
                // We are reachable if we can read from the redis server
                try
                {
                    await unitOfWorkExecutor.Execute<RedisFacade>(
                        async (redisFacade, ct) =>
                        {
                            // The value read is discarded; only whether the call completes without
                            // throwing matters, so an absent key still counts as reachable if the
                            // read itself succeeds.
                            await redisFacade.GetString("OctopusRedisHealthCheck", ct);
                        },
                        cancellationToken
                    );
                    resource.IsReachable = true;
                }
                catch (Exception)
                {
                    resource.IsReachable = false;
                }
            }

            return new GetRedisStatusResponse(resource);
        }
    }
}
