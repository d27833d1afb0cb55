/*
 * Domain exception whose fixed message says a frozen process cannot be modified and a new one is
 * needed.
 */
namespace Octopus.Core.Model.Exceptions
{
    public class ProcessIsFrozenException : DomainException
    {
        public ProcessIsFrozenException()
            : base("You cannot modify this process because it is frozen. You'll need to create a new process instead.")
        {

        }
    }
}
