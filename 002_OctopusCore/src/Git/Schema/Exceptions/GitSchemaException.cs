/*
 * Git error whose message joins the given messages with new lines.
 */
using Octopus.Git;

namespace Octopus.Core.Git.Schema.Exceptions
{
    public class GitSchemaException : GitException
    {
        public GitSchemaException(params string[] messages) : base(string.Join(Environment.NewLine, messages))
        {
        }
    }
}
