using System;
using System.Text.Json.Serialization;
using Octopus.Core.Features.GitHub.MessageContracts;
using Octopus.Core.Security;
using Octopus.Data.Model;

namespace Octopus.Core.Model.GitHub
{
    /// <summary>
    /// Tokens on a connection are optional. Both Token and TokenExpiry are null together after
    /// ClearToken.
    /// </summary>
    public abstract class GitHubAppConnection : Aggregate, IId<GitHubAppConnectionId>
    {
        [JsonConstructor]
        protected GitHubAppConnection()
        {
        }

        protected GitHubAppConnection(GitHubAppConnectionId id, GitHubAppExternalConnectionId externalConnectionId, GitHubAppInstallationId installationId)
        {
            Id = id;
            ExternalConnectionId = externalConnectionId;
            InstallationId = installationId;
        }

        public GitHubAppConnectionId Id { get; private set; }

        public GitHubAppExternalConnectionId ExternalConnectionId { get; private set; }
        /// <summary>
        /// The GitHub installation ID, unencrypted, as provided by the
        /// "setup_url" and also by the webhook.
        /// </summary>
        public GitHubAppInstallationId InstallationId { get; private set; }

        /// <summary>
        /// The installation token that allows you to act as your bot.
        /// It expires, but you may request new ones (forever)
        /// </summary>
        public SensitiveString? Token { get; private set; }

        /// <summary>
        /// The datetime the Token will expire
        /// Tokens lifetime is 1hr
        /// </summary>
        public DateTimeOffset? TokenExpiry { get; private set; }

        /// <summary>
        /// Migrate the connection to a new external connection (used when a GitHub App installation is re-linked)
        /// </summary>
        public void RelinkExternalConnection(GitHubAppExternalConnectionId newExternalConnectionId)
        {
            // Only the external id changes. The installation id and the cached token are kept.
            ExternalConnectionId = newExternalConnectionId;
        }

        /// <summary>
        /// The token and its expiry are always set together, so the expiry always describes the
        /// current token.
        /// </summary>
        public void RefreshToken(SensitiveString newToken, DateTimeOffset newTokenExpiry)
        {
            Token = newToken;
            TokenExpiry = newTokenExpiry;
        }

        /// <summary>
        /// Clears both fields so that a stale expiry never outlives its token.
        /// </summary>
        public void ClearToken()
        {
            Token = null;
            TokenExpiry = null;
        }
    }
}
