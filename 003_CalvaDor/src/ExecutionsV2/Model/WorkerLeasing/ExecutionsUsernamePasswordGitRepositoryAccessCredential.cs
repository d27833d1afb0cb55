using Octopus.Data.Model;

namespace CalvaDor.ExecutionsV2.Model.WorkerLeasing
{
    // Git repositories are referenced in a few ways throughout the built-in Git resource support. Not all of them
    // make sense for workers to be able to consume, but the ones that do are here. These types should remain mirrors
    // of the corresponding versions found in GitPersistenceSettings.cs, so that they can be used in a more platform
    // agnostic environment.

    public record ExecutionsUsernamePasswordGitRepositoryAccessCredential
        : ExecutionsGitRepositoryAccessCredential
    {
        /// <summary>
        /// The password is held as a SensitiveString, while the username stays a plain string.
        /// </summary>
        public ExecutionsUsernamePasswordGitRepositoryAccessCredential(string username, SensitiveString password)
        {
            Username = username;
            Password = password;
        }

        public override ExecutionsGitRepositoryAccessCredentialType Type => ExecutionsGitRepositoryAccessCredentialType.UsernamePassword;

        public string Username { get; }
        public SensitiveString Password { get; }
    }
}
