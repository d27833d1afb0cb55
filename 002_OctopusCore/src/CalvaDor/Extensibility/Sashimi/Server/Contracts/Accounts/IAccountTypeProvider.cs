using CalvaDor.Extensibility.Sashimi.Server.Contracts.ServiceMessages;
using FluentValidation;

namespace CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;

/// <summary>
/// Makes a kind of account known to the server: the model and API types of its details, their
/// validator and mapper, its verifier, its usage figures and the handler that creates such an
/// account from a script's service message.
/// </summary>
public interface IAccountTypeProvider
{
    AccountType AccountType { get; }

    Type ModelType { get; }

    Type ApiType { get; }

    IValidator Validator { get; }

    IMapAccountDetails Mapper { get; }

    /// <summary>
    /// None when accounts of this kind cannot be tested.
    /// </summary>
    IVerifyAccount? Verifier { get; }

    ICreateAccountDetailsServiceMessageHandler? CreateAccountDetailsServiceMessageHandler { get; }

    IEnumerable<(string Name, object Value)> GetFeatureUsage(IAccountMetricContext context);
}
