using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Accounts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Accounts.MessageContracts;

/// <summary>
/// Backend-for-frontend command to test an account identified by account ID.
/// </summary>
[MessageContract]
public record TestAccountBffCommand(
    [Required] SpaceId SpaceId,
    [Required] AccountId AccountId
) : ICommand<TestAccountBffCommand, TestAccountBffResponse>;

/// <summary>
/// The response carries no fields; a successful handling is signalled only by returning it.
/// </summary>
[MessageContract]
public record TestAccountBffResponse;
