using System;
using System.Text.Json.Serialization;
using Octopus.Core.Features.GitHub;
using Octopus.Core.Features.GitHub.MessageContracts;
using Octopus.Data.Model;
using CalvaDor.MessageContracts.Features.Users;
using Octopus.TinyTypes;
using Octopus.Time;

namespace Octopus.Core.Model.GitHub
{
    /// <summary>
    /// This model is used when a user authenticates via GitHub App user-to-server flow.
    /// It contains the access tokens for the user, which can be used to make API calls on behalf of the user.
    /// </summary>
    [UniqueConstraint("GitHubAppTokenUniqueTokenPerUser", "A GitHub App token already exists for this user.", nameof(UserId))]
    public class GitHubAppToken : Aggregate, IId<GitHubAppTokenId>
    {
        /// <summary>
        /// Serialization uses this constructor. New instances come only from Create, which assigns
        /// a fresh id.
        /// </summary>
        [JsonConstructor]
        protected GitHubAppToken()
        {
        }

        GitHubAppToken(GitHubAppTokenId id, UserId userId, SensitiveString token, DateTimeOffset tokenExpiry, SensitiveString refreshToken, DateTimeOffset refreshTokenExpiry)
        {
            Id = id;
            UserId = userId;
            Token = token;
            TokenExpiry = tokenExpiry;
            RefreshToken = refreshToken;
            RefreshTokenExpiry = refreshTokenExpiry;
        }

        public GitHubAppTokenId Id { get; private set; }
        public UserId UserId { get; private set; }
        public SensitiveString Token { get; private set; }
        public DateTimeOffset TokenExpiry { get; private set; }
        public SensitiveString RefreshToken { get; private set; }
        public DateTimeOffset RefreshTokenExpiry { get; private set; }

        public string? Login { get; private set; }
        public string? Name { get; private set; }
        public SensitiveString? PrimaryEmail { get; private set; }
        public string? AvatarUrl { get; private set; }

        /// <summary>
        /// The refresh token is replaced along with the access token. Keeping the old refresh token
        /// would leave an expired or revoked credential in place.
        /// </summary>
        public void Refresh(SensitiveString newToken, DateTimeOffset newTokenExpiry, SensitiveString newRefreshToken, DateTimeOffset newRefreshTokenExpiry)
        {
            Token = newToken;
            TokenExpiry = newTokenExpiry;
            RefreshToken = newRefreshToken;
            RefreshTokenExpiry = newRefreshTokenExpiry;
        }

        public static GitHubAppToken Create(UserId userId, SensitiveString token, DateTimeOffset tokenExpiry, SensitiveString refreshToken, DateTimeOffset refreshTokenExpiry)
        {
            return new GitHubAppToken(NewTokenId(), userId, token, tokenExpiry, refreshToken, refreshTokenExpiry);
        }

        /// <summary>
        /// The comparison is inclusive, so a token exactly at its expiry instant still counts as
        /// valid.
        /// </summary>
        public bool IsValid(IClock clock)
        {
            return clock.GetUtcTime() <= TokenExpiry;
        }

        /// <summary>
        /// If this returns false, the user has to authenticate again to obtain a new token.
        /// </summary>
        public bool CanBeRefreshed(IClock clock)
        {
            return clock.GetUtcTime() <= RefreshTokenExpiry;
        }

        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens.
        /// </summary>
        static GitHubAppTokenId NewTokenId()
        {
            return Guid.NewGuid().ToString("N").ToGitHubAppTokenId();
        }

        /// <summary>
        /// Updates the user's Github account details with freshly-loaded Github data (eg avatar, etc.)
        /// Useful to call whenever a new user token is obtained from GitHub.
        /// This method should ensure that it can be called multiple times with the same source data without causing unnecessary changes.
        /// </summary>
        public void ChangeUserDetails(GitHubUserDetails newUserDetails)
        {
            // Null fields keep their previous values, so a repeated or partial update never erases
            // known details. A value cannot be cleared through this method.
            if (newUserDetails is not null)
            {
                this.Login = newUserDetails.Login ?? this.Login;
                this.Name = newUserDetails.Name ?? this.Name;
                // This relies on ToSensitiveString returning null for a null email, so that the
                // existing value is kept.
                this.PrimaryEmail = newUserDetails.PrimaryEmail.ToSensitiveString() ?? this.PrimaryEmail;
                this.AvatarUrl = newUserDetails.AvatarUrl ?? this.AvatarUrl;
            }
        }
    }
}
