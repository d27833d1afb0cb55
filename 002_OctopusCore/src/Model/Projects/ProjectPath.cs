using System;
using System.Data.Common;
using System.Text.RegularExpressions;
using System.Web;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Git;
using Octopus.Git;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Git;
using Octopus.TinyTypes;

namespace Octopus.Core.Model.Projects
{
    /// <summary>
    /// Route segment naming a project, optionally with a Git ref.
    /// </summary>
    public abstract class ProjectPath : TinyType<string>
    {
        protected ProjectPath(string value) : base(value)
        {
        }

        public abstract ProjectId ProjectId { get; }
    }

    public static class ProjectPathExtensionMethods
    {
        
        public static ProjectPath ToBareProjectPath(this Project project) =>
            project.Id.ToProjectId().ToProjectPath();
        
        /// <summary>
        /// Git-stored projects get a path on their default branch; others get a bare path.
        /// </summary>
        public static ProjectPath ToProjectPath(this Project project)
        {
            var idp = project.Id.ToProjectId();
            if (project.PersistenceSettings is GitPersistenceSettings gps)
                return (idp, gps.DefaultBranch).ToProjectPath();

            return idp.ToProjectPath();
        }
        
        /// <summary>
        /// A null gitRef falls back to the default branch; projects not stored in Git always get a
        /// bare path and ignore gitRef.
        /// </summary>
        public static ProjectPath ToProjectPathWithDefaultAsFallback(this Project project, GitUnknownRef gitRef)
        {
            if (project.PersistenceSettings is GitPersistenceSettings gps)
                return (project.Id.ToProjectId(), gitRef == null ? gps.DefaultBranch : gitRef.Value.ToGitRef()).ToProjectPath();
            return project.ToBareProjectPath();
        }
        
        /// <summary>
        /// Creates a <see cref="ProjectPath"/> which you can then use to get the path to a resource for a project in a space.
        /// The default git branch for the project is used if the project is configured to commit to git, and the baseUri contains a BareProjectPath
        /// </summary>
        /// <param name="s">The partial path, which may contain just the project id, or a project id and git ref</param>
        /// <returns>A <see cref="ProjectPath" /> instance, that can then be used to get the path to a resource</returns>
        /// <exception cref="ArgumentException">This exception is thrown when the path structure does not match a project path</exception>
        public static ProjectPath ToProjectPath(this string s)
        {
            // The Git-ref form is tested first: "Projects-1/main" has a slash and becomes a
            // Git-ref path, "Projects-1" a bare one.
            if (ProjectPathWithGitRef.ValidationExpression.IsMatch(s)) return s.Create<ProjectPathWithGitRef>();
            if (BareProjectPath.ValidationExpression.IsMatch(s)) return s.Create<BareProjectPath>();

            throw new ArgumentException("Structure did not match a project path", nameof(s));
        }

        public static ProjectPath ToProjectPath(this ProjectId projectId) =>
            $"{projectId}".Create<BareProjectPath>();

        public static ProjectPath ToProjectPath(this (ProjectId projectId, GitRef gitRef) tuple)
        {
            // A null ref yields a bare path rather than a Git-ref path.
            if (tuple.gitRef is null) return tuple.projectId.ToProjectPath();
            return new ProjectPathWithGitRef(tuple.projectId, tuple.gitRef);
        }
        
        /// <summary>
        /// With no ref the literal "{gitRef}" placeholder is kept, giving a route template such as
        /// "Projects-1/{gitRef}".
        /// </summary>
        public static ProjectPath ToProjectPathOrTemplate(this (ProjectId projectId, GitRef gitRef) tuple) =>
            $"{tuple.projectId}/{tuple.gitRef?.Value ?? "{gitRef}"}"
                .Create<ProjectPathWithGitRef>();

        /// <summary>
        /// Refuses a route without a Git ref when this project keeps runbooks in Git.
        /// </summary>
        public static void ThrowNonVersionControlledRouteErrorIfRunbooksInGit(this Project project)
        {
            if (project.PersistenceSettings.HasRunbooksInGit())
                throw new DomainException(
                    "Received a request for a version-controlled resource on a non-version control route. To access this resource, include a Git ref in the route.");
        }

        /// <summary>
        /// The reverse: refuses a Git-ref route when runbooks are stored in the database.
        /// </summary>
        public static void ThrowVersionControlledRouteErrorIfRunbooksInDatabase(this Project project)
        {
            if (!project.PersistenceSettings.HasRunbooksInGit())
                throw new DomainException(
                    "Received a request for a Runbook on a version-controlled route for a project that does not have Runbooks in Git. To access this resource, use the route without a Git ref instead.");
        }
    }

    public class ProjectPathWithGitRef : ProjectPath, IPathWithGitRef
    {
        /// <summary>
        /// Case-insensitive; everything after the first slash becomes the ref, so refs containing
        /// slashes still match.
        /// </summary>
        internal static readonly Regex ValidationExpression = new(@"^(Projects-\d+)/(.+)$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        //The format string "x" can be encoded with % signs. So we have to exclude that.
        public static string GitRefParameter(GitRef gitRef) => 
            (gitRef == null || gitRef.Value == "{gitRef}") ? 
                "{gitRef}" :
                HttpUtility.UrlEncode(gitRef.ToCanonicalName());
        
        /// <summary>
        /// The ref is URL-encoded in the path, except for the "{gitRef}" placeholder.
        /// </summary>
        public ProjectPathWithGitRef(ProjectId projectId, GitRef gitRef) : base(
            $"{projectId}/{GitRefParameter(gitRef)}")
        {
            ProjectId = projectId;
            GitRef = gitRef;
        }

        protected ProjectPathWithGitRef(string value) : base(value)
        {
            if (!ValidationExpression.IsMatch(value))
                throw new ArgumentException("An invalid project path was supplied", nameof(value));
            // Group 1 is the project id, group 2 the raw ref text.
            var match = ValidationExpression.Matches(value)[0];
            ProjectId = match.Groups[1].Value.ToProjectId();
            GitRef = match.Groups[2].Value.ToGitRef();
        }

        public override ProjectId ProjectId { get; }
        public GitRef GitRef { get; }
    }

    /// <summary>
    /// Route segment naming a project without a Git ref: the project id alone ("Projects-1").
    /// </summary>
    public class BareProjectPath : ProjectPath
    {
        internal static readonly Regex ValidationExpression = new(@"^(Projects-\d+)$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        protected BareProjectPath(string value) : base(value)
        {
            if (!ValidationExpression.IsMatch(value))
                throw new ArgumentException("An invalid project path was supplied", nameof(value));
            ProjectId = value.ToProjectId();
        }

        public override ProjectId ProjectId { get; }
    }
}
