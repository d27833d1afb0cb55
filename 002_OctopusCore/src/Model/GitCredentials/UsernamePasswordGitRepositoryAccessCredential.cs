/*
 * Git access credential that carries a username and password directly. A null argument throws
 * ArgumentNullException, though empty strings are accepted. Both properties are get-only, so
 * DeepClone returns the same instance rather than a copy. Type is always UsernamePassword.
 */
namespace Octopus.Core.Model.GitCredentials
{
    using System;
    using JetBrains.Annotations;
    using Octopus.Data.Model;
    using Octopus.Data.Model.Cloning;
    using CalvaDor.MessageContracts.Features.Projects;

    public record UsernamePasswordGitRepositoryAccessCredential : GitRepositoryAccessCredential, IDeepCloneable<UsernamePasswordGitRepositoryAccessCredential>
    {
        public UsernamePasswordGitRepositoryAccessCredential(string username, SensitiveString password)
        {
            Username = username ?? throw new ArgumentNullException(nameof(username));
            Password = password ?? throw new ArgumentNullException(nameof(password));
        }

        [UsedImplicitly]
        public override GitRepositoryAccessCredentialType Type { get; } = GitRepositoryAccessCredentialType.UsernamePassword;

        public string Username { get; }
        public SensitiveString Password { get; }
        
        public override UsernamePasswordGitRepositoryAccessCredential DeepClone()
        {
            return this;
        }
    }
}
