/*
 * Response contract with no data, returned for ThrowExceptionCommand.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Diagnostics.MessageContracts;

[MessageContract]
public class ThrowExceptionResponse
{
}
