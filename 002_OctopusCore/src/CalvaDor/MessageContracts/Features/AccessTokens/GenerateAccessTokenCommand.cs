namespace CalvaDor.MessageContracts.Features.AccessTokens;

/// <summary>
/// Issues an access token to the calling user; the token lives no longer than the caller's own
/// session.
/// </summary>
[MessageContract]
public class GenerateAccessTokenCommand : ICommand<GenerateAccessTokenCommand, GenerateAccessTokenResponse>, ISystemScoped
{
}
