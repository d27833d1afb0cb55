/*
 * Reuses the master-key action pipeline to erase one user's identifying data by overriding
 * DoReset, so the base flow loads and saves the user. Names and email are hashed, linked
 * identities are dropped, and any editable password is replaced with random text.
 */
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Users;
using CalvaDor.MessageContracts.Features.Users;
using Octopus.Shared.Util;
using Serilog;
using System;
using System.Security.Cryptography;

namespace Octopus.Core.Features.MasterKey.Actions;

/// <summary>
/// Called when a user needs to be "forgotten" for GDPR/privacy reasons.
/// Removes the identifiable information and overwrites it with junk information.
/// </summary>
public class ScrubPiiAction : AbstractMasterKeyAction<User, UserId>
{
    public ScrubPiiAction(IMasterKeyTransactionProvider transactionProvider, IRawEventStore rawEventStore, ILogger logger) : base(transactionProvider, rawEventStore, logger)
    {
    }

    protected override void DoReset(User user)
    {
        // Each field is replaced by its hash only when it is non-blank, so blank fields stay as
        // they are. The username is changed through ChangeUsername rather than by direct
        // assignment.
        if (!string.IsNullOrWhiteSpace(user.Username))
            user.ChangeUsername(HashCalculator.Hash(user.Username));
        if (!string.IsNullOrWhiteSpace(user.DisplayName))
            user.DisplayName = HashCalculator.Hash(user.DisplayName);
        if (!string.IsNullOrWhiteSpace(user.EmailAddress))
            user.EmailAddress = HashCalculator.Hash(user.EmailAddress);

        // Identities are removed unconditionally, even when every text field above was blank.
        user.RemoveAllIdentities();

        // 48 random bytes encode to 64 Base64 characters, and the fixed suffix brings the password
        // to 68 characters. The suffix ensures it always contains an uppercase letter, a lowercase
        // letter, a digit and a symbol.
        if (user.CanPasswordBeEdited)
            user.SetPassword(Convert.ToBase64String(RandomNumberGenerator.GetBytes(48)) + "Aa1!");
    }
}
