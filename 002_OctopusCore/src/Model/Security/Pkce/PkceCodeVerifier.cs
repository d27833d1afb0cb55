/*
 * Aggregate that stores a PKCE code verifier for one user session and one authorization server,
 * keeping the user and session only as ids. The class-level unique constraint allows one verifier
 * per session and server. ChangeCodeVerifier therefore replaces the value on the existing record
 * rather than adding a second one.
 */
using Octopus.Core.Features.UserSessions.MessageContracts;
using Octopus.Core.Model.Users;
using Octopus.Core.Model.UserSessions;
using Octopus.Core.RelationalStorage;
using Octopus.Data.Model;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Model.Security.Pkce
{
    [UniqueConstraint("OnePkceCodeVerifierPerUserSessionAndAuthorizationServer", "PKCE Code verifier already exists for this authorization server in this user session.", nameof(UserSessionId), nameof(AuthorizationServer))]
    public class PkceCodeVerifier : Aggregate, IId<PkceCodeVerifierId>, ICanBePersisted, IAmExcludedFromAuditFilterDocumentTypes
    {
        /// <summary>
        /// Parameterless constructor for persistence; the properties stay unset until loaded.
        /// </summary>
        protected PkceCodeVerifier()
        {
        }

        public PkceCodeVerifier(PkceCodeVerifierId id, User user, UserSession userSession, PkceAuthorizationServer authorizationServer, string codeVerifier) : this()
        {
            Id = id;
            UserId = user.Id;
            UserSessionId = userSession.Id;
            AuthorizationServer = authorizationServer;
            // The raw verifier string is wrapped as a SensitiveString before it is stored.
            CodeVerifier = codeVerifier.ToSensitiveString();
        }

        public PkceCodeVerifierId Id { get; private set; }
        public UserId UserId { get; private set; }
        public UserSessionId UserSessionId { get; private set; }
        public PkceAuthorizationServer AuthorizationServer { get; private set; }
        public SensitiveString CodeVerifier { get; private set; }

        public void ChangeCodeVerifier(string codeVerifier)
        {
            CodeVerifier = codeVerifier.ToSensitiveString();
        }
    }
}
