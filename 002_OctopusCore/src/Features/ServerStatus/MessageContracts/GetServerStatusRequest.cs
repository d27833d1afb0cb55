/*
 * Declares a system-scoped request with no fields, answered by a GetServerStatusResponse.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ServerStatus.MessageContracts;

[MessageContract]
public class GetServerStatusRequest : IRequest<GetServerStatusRequest, GetServerStatusResponse>, ISystemScoped
{
}
