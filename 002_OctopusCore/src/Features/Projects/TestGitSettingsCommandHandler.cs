/*
 * Validates proposed Git version-control settings for a project, then tries to connect to the
 * repository, and returns every outcome as a list of messages instead of throwing. Handle loads
 * the project and runs the checks in EnsureDetailsAreValid. It then builds a
 * GitPersistenceSettings from the command, merging in a stored password where allowed, and passes
 * it to the connection tester. Validation failures are raised as domain exceptions and turned into
 * Error messages, so the connection is tried only when every check passed. The project is read but
 * nothing is written back; the built settings exist only for the test.
 */
using System.Linq.Expressions;
using Octopus.Core.Extensions;
using Octopus.Core.Git;
using Octopus.Core.Model;
using Octopus.Core.Model.GitCredentials;
using Octopus.Core.Model.GitCredentials.Spaces;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Security.Permissions;
using Octopus.Core.Spaces;
using Octopus.Data.Model;
using Octopus.Git;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.GitCredentials;
using CalvaDor.MessageContracts.Git;
using Octopus.Core.Features.GitHub.MessageContracts;
using Octopus.Shared.Util;
using Octopus.Variables;
using MessageCategory = CalvaDor.MessageContracts.Features.Projects.MessageCategory;

namespace Octopus.Core.Features.Projects
{
    /// <summary>
    /// Mediator handler that answers a TestGitSettingsCommand with a TestGitSettingsResponse; it
    /// keeps no state between calls apart from its injected services.
    /// </summary>
    public class TestGitSettingsCommandHandler : IHandleCommand<TestGitSettingsCommand, TestGitSettingsResponse>
    {
        /// <summary>
        /// Used with two different reaches: once with elevated, all-space access to find repository
        /// clashes, and once as the current user to decide which clashing project names may be
        /// shown.
        /// </summary>
        private readonly IReadOnlyDocumentStore<Project, string> projectDocumentStore;
        /// <summary>
        /// Only its access checker is used here, to ask whether the user may view Git credentials
        /// in the current space.
        /// </summary>
        private readonly IDocumentStore<SpaceGitCredential, string> gitCredentialDocumentStore;
        /// <summary>
        /// Lazy, so the current space is resolved only when the credential access check actually
        /// runs.
        /// </summary>
        private readonly Lazy<ISpecificSpacePartition> currentSpacePartition;
        private readonly IGitConnectionTester gitConnectionTester;

        public TestGitSettingsCommandHandler(IReadOnlyDocumentStore<Project, string> projectDocumentStore,
            IDocumentStore<SpaceGitCredential, string> gitCredentialDocumentStore,
            Lazy<ISpecificSpacePartition> currentSpacePartition,
            IGitConnectionTester gitConnectionTester)
        {
            this.projectDocumentStore = projectDocumentStore;
            this.gitCredentialDocumentStore = gitCredentialDocumentStore;
            this.currentSpacePartition = currentSpacePartition;
            this.gitConnectionTester = gitConnectionTester;
        }

        public async Task<TestGitSettingsResponse> Handle(TestGitSettingsCommand command, CancellationToken cancellationToken)
        {
            // The response always carries this list. It is empty only if the tester returns a
            // result type that neither switch case handles.
            List<GitSettingsTestMessage> messages = new();

            try
            {
                var gitSettings = await GetGitSettings(command, cancellationToken);
                await TestConnection(gitSettings, messages, cancellationToken);
            }
            catch (AggregateDomainException ex)
            {
                // Validation gathers all failures into one exception, so each failure becomes its
                // own Error entry, in the order the checks ran.
                messages.AddRange(ex.Messages.Select(m => new GitSettingsTestMessage(MessageCategory.Error, m)));
            }
            catch (Core.Model.Exceptions.DomainException ex)
            {
                // Exceptions other than these two domain types are not caught and reach the
                // caller. This includes the NotSupportedException from GetCredentials.
                messages.Add(new GitSettingsTestMessage(MessageCategory.Error, ex.Message));
            }

            return new TestGitSettingsResponse(messages);
        }

        async Task<GitPersistenceSettings> GetGitSettings(TestGitSettingsCommand command, CancellationToken cancellationToken)
        {
            // If the project already uses Git settings, the new credentials are merged with the
            // stored ones. Otherwise the project is being converted and only the command's
            // credentials count.
            var project = await projectDocumentStore.GetAsync(command.ProjectId.Value, cancellationToken);

            if (project.PersistenceSettings is GitPersistenceSettings projectGitSettings)
            {
                // Validation throws before any credential is built or any connection is tried.
                await EnsureDetailsAreValid(project, command, cancellationToken);

                // Passing the stored credential lets a blank password keep the saved one when both
                // the old and new credentials are username/password.
                var credentials = GetCredentials(command.Credentials, projectGitSettings.Credentials);

                // Every value except the credential comes straight from the command.
                return new GitPersistenceSettings(command.Url, credentials, command.DefaultBranch, command.BasePath);
            }

            await EnsureProjectCanBeConverted(project, command, cancellationToken);

            var newCredentials = GetCredentials(command.Credentials);

            return new GitPersistenceSettings(command.Url, newCredentials, command.DefaultBranch, command.BasePath);
        }

        /// <summary>
        /// Arms are tried in order. A username/password resource with a non-empty new password uses
        /// it. With a blank password it keeps the stored password, but only if the existing
        /// credential is also username/password. Without a stored one, a blank password matches no
        /// arm and the default throws NotSupportedException. Example: stored user "deploy" with a
        /// saved password, new resource "deploy" with a blank password, so the saved password is
        /// kept.
        /// </summary>
        GitRepositoryAccessCredential GetCredentials(GitCredentialUsageResource source, GitRepositoryAccessCredential? existingCredentials = null) => source switch
        {
            ReferenceGitCredentialUsageResource reference => new ReferenceGitRepositoryAccessCredential(reference.Id.ToGitCredentialId()),

            GitHubGitCredentialUsageResource gitHub => new GitHubAppConnectionGitRepositoryAccessCredential(gitHub.Id.ToGitHubAppConnectionId()),

            UsernamePasswordGitCredentialUsageResource userPass when existingCredentials is UsernamePasswordGitRepositoryAccessCredential existingUsernamePasswordCredentials =>
                // User may have left password blank, keep the existing password if setting the same username (note if changing the username we assume the password is also changed and an error is likely generated above)
                new UsernamePasswordGitRepositoryAccessCredential(userPass.Username, !string.IsNullOrEmpty(userPass.Password.NewValue) ? userPass.Password.NewValue.ToSensitiveString() : existingUsernamePasswordCredentials.Password),

            UsernamePasswordGitCredentialUsageResource userPass when !string.IsNullOrEmpty(userPass.Password.NewValue) => 
                new UsernamePasswordGitRepositoryAccessCredential(userPass.Username, userPass.Password.NewValue.ToSensitiveString()),

            AnonymousGitCredentialUsageResource anonymous => new AnonymousGitRepositoryAccessCredential(),
            
            _ => throw new NotSupportedException($"Could not convert {source.GetType()}")
        };

        /// <summary>
        /// Rejects a project that already uses Git settings, then runs the same validation as an
        /// update does.
        /// </summary>
        async Task EnsureProjectCanBeConverted(Project project, TestGitSettingsCommand command, CancellationToken cancellationToken)
        {
            if (project.PersistenceSettings is GitPersistenceSettings)
            {
                throw new Core.Model.Exceptions.DomainException("Unable to convert project to version control. It is already a version controlled!");
            }

            await EnsureDetailsAreValid(project, command, cancellationToken);
        }

        async Task EnsureDetailsAreValid(Project project, TestGitSettingsCommand command, CancellationToken cancellationToken)
        {
            // Every check appends to one list instead of failing fast, so the user sees all
            // problems in a single response. The order of these calls fixes the order of the
            // messages.
            var errors = new List<string>();
            EnsureCredentialsAreValid(command.Credentials, errors);
            await EnsureNoOtherProjectsAreConnectedToTheRepo(project, command, errors, cancellationToken);
            EnsureCanAccessSharedGitCredentials(project, command, errors);
            EnsureDefaultBranchIsValid(command.DefaultBranch, errors);
            EnsurePasswordIsReEntered(project, command, errors);

            if (errors.Any())
                throw new AggregateDomainException(errors.ToArray());
        }

        void EnsureCredentialsAreValid(GitCredentialUsageResource credentialResource, ICollection<string> errors)
        {
            // Anonymous and GitHub resources pass. A reference passes only with a non-null Id. A
            // username/password resource passes only with a non-blank username and a password that
            // has a value other than the empty string. Every other case falls through to the error
            // below.
            if (credentialResource is not UsernamePasswordGitCredentialUsageResource usernamePassword ||
                !string.IsNullOrWhiteSpace(usernamePassword.Username) &&
                usernamePassword.Password is { HasValue: true, NewValue: not "" }
               )
            {
                // There are only two usages / cases we want to fail on.
                // Where we are currently either using is ReferenceGitRepositoryAccessCredential OR UsernamePasswordGitRepositoryAccessCredential.
                // If user has switched to an anonymous we do not want to fail.
                if (credentialResource is not ReferenceGitCredentialUsageResource referenceCredential
                    || referenceCredential.Id != null)
                    return;
            }

            errors.Add("Authentication details must be provided.");
        }

        void EnsurePasswordIsReEntered(Project project, TestGitSettingsCommand command, ICollection<string> errors)
        {
            // Nothing needs checking when the incoming credential type is Secure or when the
            // project has no stored Git settings yet.
            if (command.Credentials.Type == GitRepositoryAccessCredentialType.Secure
                || project.PersistenceSettings is not GitPersistenceSettings existingSettings)
            {
                return;
            }

            // If we have an existing usernamePassword with a username and password and are not re-entering the password when changing one of
            // the fields below, the secure password will be lost once it is saved. So error here so the user is prompted to re-enter it.
            bool PasswordMustBeReentered()
            {
                if (existingSettings.Credentials is not UsernamePasswordGitRepositoryAccessCredential existingCredentials)
                {
                    return false;
                }

                if (command.Credentials is not UsernamePasswordGitCredentialUsageResource newCredentials)
                {
                    return false;
                }

                // Changing only the branch or base path keeps the stored password usable; a new
                // URL or username does not. Example: stored URL A, user "deploy" and a saved
                // password; command with URL B, user "deploy" and a blank password. This returns
                // true below, so an error is added.
                var changingBaseParamsWhichRequirePasswordReEntry = command.Url != existingSettings.Url || newCredentials.Username != existingCredentials.Username;

                if (!changingBaseParamsWhichRequirePasswordReEntry)
                {
                    return false;
                }

                var hasExistingPassword = !string.IsNullOrWhiteSpace(existingCredentials.Password.Value);
                // The null-conditional treats a missing Password object as no password provided.
                var hasProvidedPassword = !string.IsNullOrWhiteSpace(newCredentials.Password?.NewValue);

                return hasExistingPassword && !hasProvidedPassword;
            }

            if (PasswordMustBeReentered())
            {
                errors.Add("The password must be re-entered when changing the repository URL or username.");
            }
        }

        void EnsureCanAccessSharedGitCredentials(Project project, TestGitSettingsCommand command, ICollection<string> errors)
        {
            // If the user has no access to non-restricted gitCredentials they should not be able to
            // connect the project to the share gitCredentials. Can check by seeing if the access to view first of
            // the current set of space partitions (since no shared space partitions we'll have just the current space partition).
            bool CanViewGitCredentialsForCurrentSpace()
            {
                // Asks the access checker for the partitions where the user may view Git
                // credentials, keeping only entries for the current space.
                var results = gitCredentialDocumentStore
                    .GetQueryExecutor()
                    .GetAccessChecker<SpaceGitCredential>()
                    .CanViewDocumentType()
                    .Where(sp => sp.Partition is ISpecificSpacePartition specificSpace
                                 && specificSpace.SpaceId == currentSpacePartition.Value.SpaceId)
                    .ToArray();

                // Only the first matching entry is consulted, and no entry at all means no access.
                return results.Any() && results.First().Result.IsAllowed;
            }

            // Only a reference to a shared credential needs this check; the other credential kinds
            // are stored with the project.
            if (command.Credentials is not ReferenceGitCredentialUsageResource referenceCredentialUsage)
            {
                return;
            }

            if (CanViewGitCredentialsForCurrentSpace())
            {
                return;
            }

            // For a project being converted there is no credential to keep, so choosing a shared
            // credential without view access is blocked.
            if (project.PersistenceSettings is not GitPersistenceSettings existingSettings)
            {
                errors.Add("Access to view Git credentials is required to connect the project to a Git credential.");
                return;
            }

            // Keeping the same shared credential is allowed without view access, but pointing at a
            // different one, or at one where there was none, is not.
            if (existingSettings.Credentials is not ReferenceGitRepositoryAccessCredential refCredential
                || referenceCredentialUsage.Id != refCredential.GitCredentialId.Value)
            {
                // Trying to set a new reference to a shared git credential
                errors.Add("Access to view Git credentials is required to connect the project to a Git credential.");
                return;
            }

            // Check it's not changing the url
            if (command.Url != existingSettings.Url)
            {
                // The credential is unchanged, but moving it to a new URL is still refused without
                // view access.
                errors.Add("Access to view Git credentials is required when changing repository URL while using a shared credential.");
            }
        }
        

        async Task EnsureNoOtherProjectsAreConnectedToTheRepo(Project project, TestGitSettingsCommand command, ICollection<string> errors, CancellationToken cancellationToken)
        {
            // Searches every space with full permissions and the cached table, so clashes are
            // found even in projects the user cannot see. A clash is another version-controlled
            // project with the same URL and the same base path, both compared ignoring case.
            var allProjectsConfiguredToThisGitPath = await projectDocumentStore
                .WithFullTableCache()
                .ForAllSpacePartitions()
                .AsUserWithAllPermissions()
                .Query()
                .Where(otherProject => otherProject.Id != project.Id
                                       && otherProject.PersistenceSettings.Type == PersistenceSettingsType.VersionControlled
                                       && ((GitPersistenceSettings)otherProject.PersistenceSettings).Url.Equals(command.Url, StringComparison.InvariantCultureIgnoreCase)
                                       && ((GitPersistenceSettings)otherProject.PersistenceSettings).BasePath.Value.Equals(command.BasePath.Value, StringComparison.InvariantCultureIgnoreCase)
                )
                .ToListAsync(cancellationToken);

            if (allProjectsConfiguredToThisGitPath.Any())
            {
                // Runs the query again as the current user, limited to the clashing IDs, so the
                // message names only projects the user may see.
                var visibleProjectsUsingGitPathByName = await projectDocumentStore
                    .Query()
                    .Where(visibleProject => allProjectsConfiguredToThisGitPath.Select(p => p.Id)
                        .Contains(visibleProject.Id))
                    .ToListAsync(cancellationToken);

                // A single error covers all clashing projects.
                errors.Add(GetErrorMessageWhenOtherProjectsAreUsingSameGitPath(allProjectsConfiguredToThisGitPath, visibleProjectsUsingGitPathByName));
            }
        }

        /// <summary>
        /// Builds the clash message from the visible names plus a count of the hidden rest.
        /// Example: 3 clashing projects with 1 visible named Web gives Web plus an entry for 2
        /// "other" projects, joined with "and". With 2 clashing and none visible, there is one
        /// count entry without "other".
        /// </summary>
        internal static string GetErrorMessageWhenOtherProjectsAreUsingSameGitPath(IList<Project> allProjects, IList<Project> projectsTheUserCanSee)
        {
            var projectNamesUserCanSee = projectsTheUserCanSee.Select(p => p.Name).ToList();

            // Relies on the visible list being a subset of allProjects, which the ID filter in the
            // caller ensures.
            var countOfInvisibleProjects = allProjects.Count - projectNamesUserCanSee.Count;
            var userCanSeeSomeProjects = projectNamesUserCanSee.Count > 0;

            if (countOfInvisibleProjects > 0)
            {
                projectNamesUserCanSee.Add($"{countOfInvisibleProjects} {(userCanSeeSomeProjects ? "other " : "")}{"project".Plural(countOfInvisibleProjects)}");
            }

            var projectsNames = projectNamesUserCanSee.ReadableJoin("and");

            return $"The specified repository and directory are already in use in {projectsNames}";
        }

        void EnsureDefaultBranchIsValid(GitBranch defaultBranch, ICollection<string> errors)
        {
            // LibGit2Sharp judges validity on the branch's canonical reference name, not on the
            // short name quoted in the error.
            if (!LibGit2Sharp.Reference.IsValidName(defaultBranch.ToCanonicalName()))
            {
                errors.Add("'" + defaultBranch.Value + "' is not a valid branch name.");
            }
        }

        /// <summary>
        /// Turns the tester's outcome into messages: success becomes Info, and failure becomes
        /// Error with the tester's own reason.
        /// </summary>
        async Task TestConnection(GitPersistenceSettings settings, ICollection<GitSettingsTestMessage> messages, CancellationToken cancellationToken)
        {
            try
            {
                var result = await gitConnectionTester.TestConnection(settings, cancellationToken);

                switch (result)
                {
                    case SuccessfulConnectionTestResult:
                        messages.Add(new GitSettingsTestMessage(MessageCategory.Info, "Version control settings verified successfully"));
                        break;

                    case FailedConnectionTestResult item:
                        messages.Add(new GitSettingsTestMessage(MessageCategory.Error, item.FailureReason));
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any exception from the tester becomes an Error carrying its text and a hint
                // about the branch and credentials, so the connection test never throws out of
                // Handle.
                messages.Add(new GitSettingsTestMessage(
                    MessageCategory.Error,
                    $"We were unable to connect to your remote repository ({ex.Message}).{Environment.NewLine}Please check your default branch name and authentication details."));
            }
        }
    }
}
