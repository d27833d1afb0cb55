using System;

namespace Octopus.Core.Model.Exceptions
{
    /// <summary>
    /// An invalid argument whose message is written for the API caller: it names what was wrong
    /// with the request (for example space ids that do not exist) and holds nothing internal.
    /// </summary>
    public class ControllerFriendlyArgumentException : ArgumentException
    {
        public ControllerFriendlyArgumentException(string message) : base(message)
        {
        }
    }
}
