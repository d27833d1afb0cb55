using System;
using Octopus.Core.Features.ServiceAccountOidcIdentities.MessageContracts;
using Octopus.Data.Model;
using Octopus.Data.Model.User;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Model.ServiceAccountOidcIdentities
{
    /// <summary>
    /// An OIDC identity (issuer, subject and optional audience) that a service account accepts:
    /// a token presented with a matching issuer and subject is exchanged for an access token of
    /// that account.
    /// </summary>
    public class ServiceAccountOidcIdentity : Aggregate, IDocument<ServiceAccountOidcIdentityId>
    {
        /// <summary>
        /// For the store, which fills in every property afterwards.
        /// </summary>
        ServiceAccountOidcIdentity()
        {
            Id = null!;
            ServiceAccountId = null!;
            Name = null!;
            Issuer = null!;
            Subject = null!;
        }

        /// <summary>
        /// The service account must be a stored user (users carry their id as documents do).
        /// </summary>
        public ServiceAccountOidcIdentity(ServiceAccountOidcIdentityId id, IUser serviceAccount, string name, Uri issuer, string subject, string? audience)
        {
            Id = id;
            ServiceAccountId = ((IId<UserId>)serviceAccount).Id;
            Name = name;
            Issuer = issuer;
            Subject = subject;
            Audience = audience;
        }

        public ServiceAccountOidcIdentityId Id { get; private set; }
        public UserId ServiceAccountId { get; private set; }
        public string Name { get; private set; }
        public Uri Issuer { get; private set; }
        public string Subject { get; private set; }
        public string? Audience { get; private set; }

        /// <summary>
        /// The issuer as it is shown and compared: without a trailing slash.
        /// </summary>
        public string NormalizedIssuer => Issuer.ToString().TrimEnd('/');

        public void ChangeName(string name) => Name = name;
        public void ChangeIssuer(Uri issuer) => Issuer = issuer;
        public void ChangeSubject(string subject) => Subject = subject;
        public void ChangeAudience(string? audience) => Audience = audience;
    }
}
