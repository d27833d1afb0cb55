/*
 * Domain exception with a fixed message saying the deployment process's referenced project does
 * not match.
 */
namespace Octopus.Core.Model.Exceptions
{
    public class ProcessOwnerException : DomainException
    {
        public ProcessOwnerException()
            : base("The project referenced by this deployment process does not match.")
        {

        }
    }
}
