/*
 * Declares a system-scoped request with no fields, answered by a list of server time zones.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ServerStatus.MessageContracts;

[MessageContract]
public class GetServerStatusTimeZonesRequest : IRequest<GetServerStatusTimeZonesRequest, GetServerStatusTimeZonesResponse>, ISystemScoped
{
}
