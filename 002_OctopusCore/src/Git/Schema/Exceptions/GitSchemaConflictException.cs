using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;

namespace Octopus.Core.Git.Schema.Exceptions
{
    public class GitSchemaConflictException : DomainException
    {
        /// <summary>
        /// The doubled braces survive interpolation as the {0} and {1} placeholders that
        /// string.Format fills.
        /// </summary>
        private static readonly string formatMessage = $"There is already {{0}} in the repository at the specified project path: {{1}}. {Environment.NewLine}"
            + "To convert an existing Octopus project, choose an empty folder in your Git repository. To connect a project to an existing Git repository, convert using an empty project.";
        public GitSchemaConflictException(GitPersistenceSettings settings)
            : base(string.Format(formatMessage, "Octopus configuration", settings.BasePath))
        {

        }
        public GitSchemaConflictException(string fileName, GitPersistenceSettings settings)
            : base(string.Format(formatMessage, $"a {fileName} file", settings.BasePath))
        {

        }
    }
}
