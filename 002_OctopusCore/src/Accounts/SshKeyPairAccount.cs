/*
 * Registers the SSH key pair account type, pairing its model and API types with a validator and a
 * mapper, and reports how many such accounts exist.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FluentValidation;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ServiceMessages;

namespace Octopus.Core.Accounts;

internal class SshKeyPairAccount : IAccountTypeProvider
{
    /// <summary>
    /// Neither this nor the message handler below has an initializer or a setter, so both are
    /// always null for this type.
    /// </summary>
    public IVerifyAccount? Verifier { get; }
    public ICreateAccountDetailsServiceMessageHandler? CreateAccountDetailsServiceMessageHandler { get; }

    public IEnumerable<(string Name, object Value)> GetFeatureUsage(IAccountMetricContext context)
    {
        // Yields a single metric, the count of stored SSH key pair accounts.
        yield return ("sshkeypairaccount", context.GetAccountDetails<SshKeyPairAccountDetails>().Count());
    }

    public AccountType AccountType { get; } = AccountTypes.SshKeyPairAccountType;
    public Type ModelType { get; } = typeof(SshKeyPairAccountDetails);
    public Type ApiType { get; } = typeof(SshKeyPairAccountResource);
    public IValidator Validator { get; } = new SshKeyPairAccountValidator();
    public IMapAccountDetails Mapper { get; } = new SshKeyPairAccountDetailsMapper();
}
