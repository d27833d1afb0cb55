/*
 * Describes one integrity check and executes it to an IResult.
 */
using Octopus.Core.Util;

namespace CalvaDor.Orchestration.SystemIntegrityCheck
{
    public interface ISystemIntegrityCheck
    {
        string Description { get; }
        IResult Execute();
    }
}
