using CalvaDor.Extensibility.Extensions.Infrastructure.Web.Api;

namespace CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;

/// <summary>
/// An extra endpoint of an account kind, served under "/accounts/{id}/{Route}" in the account's
/// space; the server loads the account and hands its name and details to Respond.
/// </summary>
public interface IAccountDetailsEndpoint
{
    /// <summary>
    /// The HTTP method; GET when none is given.
    /// </summary>
    string? Method { get; }

    string Route { get; }

    string Description { get; }

    Task<IOctoResponseProvider> Respond(IOctoRequest request, string accountName, AccountDetails accountDetails);
}
