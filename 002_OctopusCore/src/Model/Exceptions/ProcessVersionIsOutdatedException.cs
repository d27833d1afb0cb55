/*
 * Domain exception with a fixed message for a process save that was rejected because another user
 * changed the process after editing began.
 */
namespace Octopus.Core.Model.Exceptions
{
    public class ProcessVersionIsOutdatedException : DomainException
    {
        public ProcessVersionIsOutdatedException()
            : base("Changes to this process could not be saved, because another user has made changes to the process between when you started editing and when you saved your changes. Please reload or open a new tab to make your changes.")
        {

        }
    }
}
