using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;
using CalvaDor.MessageContracts.Features.Accounts;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Octopus.Core.Persistence.Database.ValueConverters;
using CalvaDor.MessageContracts.Extensions;
using Octopus.Time;

namespace Octopus.Core.Model.Accounts.PlatformHub;

/// <summary>
/// Names and slugs are unique across the whole table, with no space column.
/// </summary>
[Table("Account", Schema = "PlatformHub")]
[UniqueConstraint("PlatformHubAccountNameUnique", "This account name has already been used. Please choose a different name.", "Name")]
[UniqueConstraint("PlatformHubAccountSlugUnique", "An account with this slug already exists. Please choose a different slug.", "Slug")]
[CanBeInSystemPartition]
public class PlatformHubAccount : Account, IAmExcludedFromAuditFilterDocumentTypes
{
    /// <summary>
    /// Adds no state beyond the base account; all validation comes from Account.
    /// </summary>
    public PlatformHubAccount(AccountId id, string name, string slug, AccountDetails details) : base(id, name, slug, details)
    {
    }

    /// <summary>
    /// Accepts a raw string ID and converts it for the public constructor.
    /// </summary>
    protected PlatformHubAccount(string id, string name, string slug, AccountDetails details) : this(id.ToAccountId(), name, slug, details)
    {
    }

    /// <summary>
    /// These accounts belong to no space, so the copy is placed in the "system" space; it has no
    /// environment or tenant scoping, so the scope checks made on space accounts let it through.
    /// </summary>
    public Spaces.SpaceAccount ToAccount()
    {
        var account = new Spaces.SpaceAccount(new CalvaDor.MessageContracts.Features.Spaces.SpaceId("system"), Id.ToAccountId(), Name, Slug, Details);
        account.ChangeDescription(Description);
        return account;
    }
}
