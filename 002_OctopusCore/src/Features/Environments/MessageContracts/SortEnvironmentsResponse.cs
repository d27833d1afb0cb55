/*
 * Empty response type for SortEnvironmentsCommand, with no members.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Environments.MessageContracts;

[MessageContract]
public class SortEnvironmentsResponse
{
}
