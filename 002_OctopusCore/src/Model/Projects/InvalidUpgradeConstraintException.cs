using Octopus.Core.Model.Exceptions;

namespace Octopus.Core.Model.Projects
{
    public class InvalidUpgradeConstraintException : DomainException
    {
        /// <summary>
        /// The mask is quoted inside the message, and the message lists the accepted forms: a major
        /// or major.minor version followed by x, or prerelease.
        /// </summary>
        private const string FormatMessage = "Invalid version mask: '{0}'. It must follow any of the formats '1.x', '1.1.x', or 'prerelease'.";
        
        public InvalidUpgradeConstraintException(string versionMask) : base(string.Format(FormatMessage, versionMask)) { }
    }
}
