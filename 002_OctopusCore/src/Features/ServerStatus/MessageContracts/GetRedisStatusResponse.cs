/*
 * Response contract wrapping a single RedisStatusResource, which the expression-bodied constructor
 * sets and a settable property exposes.
 */
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ServerStatus.MessageContracts;

[MessageContract(Description = "Contains the status of the Redis connection.")]
public class GetRedisStatusResponse
{
    public GetRedisStatusResponse(RedisStatusResource redisStatus) => RedisStatus = redisStatus;

    public RedisStatusResource RedisStatus { get; set; }
}
