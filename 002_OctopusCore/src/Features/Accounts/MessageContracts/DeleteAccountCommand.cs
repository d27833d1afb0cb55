/*
 * Defines the command that deletes one account, identified by its space and account id, and an
 * empty response type with no properties.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Accounts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Accounts.MessageContracts;

[MessageContract]
public class DeleteAccountCommand : ICommand<DeleteAccountCommand, DeleteAccountResponse>,
                                    ISpaceScoped
{
    /// <summary>
    /// Protected, so callers must supply both ids through the public constructor.
    /// </summary>
    protected DeleteAccountCommand()
    {
    }

    public DeleteAccountCommand(
        SpaceId spaceId,
        AccountId id
    )
    {
        SpaceId = spaceId;
        Id = id;
    }

    [Required]
    public SpaceId SpaceId { get; set; }

    [Required]
    public AccountId Id { get; set; }
}

[MessageContract]
public class DeleteAccountResponse
{
}
