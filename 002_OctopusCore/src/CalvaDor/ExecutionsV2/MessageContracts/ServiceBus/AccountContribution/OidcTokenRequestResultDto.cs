using Octopus.Data.Model;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.AccountContribution;

/// <summary>
/// The answer to one OIDC token request (by its key): the token, or a warning when none was made,
/// and the details to write to the verbose log; all kept as sensitive values.
/// </summary>
public record OidcTokenRequestResultDto(
    string Key,
    SensitiveString Token,
    SensitiveString WarningMessage,
    SensitiveString[] VerboseDetails);
