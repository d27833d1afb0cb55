/*
 * Exception carrying only a message, used for release creation failures.
 */
namespace Octopus.Core.Features.Packages.ReleaseCreation
{
    public class ReleaseCreationFailedException : Exception
    {
        public ReleaseCreationFailedException(string message) : base(message)
        {
        }
    }
}
