/*
 * Command contract with no data, paired with ThrowExceptionResponse.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Diagnostics.MessageContracts;

[MessageContract]
public class ThrowExceptionCommand : ICommand<ThrowExceptionCommand, ThrowExceptionResponse>
{
}
