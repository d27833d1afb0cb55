/*
 * Declares a system-scoped request with no fields, answered by a GetServerSystemInfoResponse.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ServerStatus.MessageContracts;

[MessageContract]
public class GetServerSystemInfoRequest : IRequest<GetServerSystemInfoRequest, GetServerSystemInfoResponse>, ISystemScoped
{
}
