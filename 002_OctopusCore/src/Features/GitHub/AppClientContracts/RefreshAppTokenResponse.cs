namespace Octopus.Core.Features.GitHub.AppClientContracts
{
    /// <summary>
    /// Same shape as the code exchange result; both expiries are lifetimes in seconds.
    /// </summary>
    public class RefreshAppTokenResponse
    {
        public RefreshAppTokenResponse(
            string token,
            long tokenExpiry,
            string refreshToken,
            long refreshTokenExpiry)
        {
            // Keep the new refresh token, since the response supplies it alongside the new access
            // token.
            Token = token;
            TokenExpiry = tokenExpiry;
            RefreshToken = refreshToken;
            RefreshTokenExpiry = refreshTokenExpiry;
        }
        
        public string Token { get; }
        
        /// <summary>
        /// The number of seconds the token is valid for.
        ///
        /// This is not a unix timestamp format as defined by <see href="https://www.rfc-editor.org/rfc/rfc8938.txt">RFC 8938</see> but a duration since
        /// the token was originally requested and provided.
        ///
        /// See the <see href="https://docs.github.com/en/apps/creating-github-apps/authenticating-with-a-github-app/refreshing-user-to-server-access-tokens#refreshing-a-user-to-server-access-token-with-a-refresh-token">GitHub docs</see> for more detail.
        /// </summary>
        public long TokenExpiry { get; }
        
        public string RefreshToken { get; }
        
        /// <summary>
        /// The number of seconds the refresh token is valid for.
        ///
        /// Similarly to the TokenExpiry field, this is not a unix timestamp format as defined by
        /// <see href="https://www.rfc-editor.org/rfc/rfc8938.txt">RFC 8938</see> but a duration since the token was originally requested and provided.
        ///
        /// See the <see href="https://docs.github.com/en/apps/creating-github-apps/authenticating-with-a-github-app/refreshing-user-to-server-access-tokens#refreshing-a-user-to-server-access-token-with-a-refresh-token">GitHub docs</see> for more detail.
        /// </summary>
        public long RefreshTokenExpiry { get; }
    }
}
