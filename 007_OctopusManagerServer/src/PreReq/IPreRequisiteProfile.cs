/*
 * A prerequisite runs a check and reports a status message; a profile groups the prerequisites to
 * check.
 */
using System.Collections.Generic;
using Octopus.Shared.Util;

namespace Octopus.Manager.Server.PreReq
{
    public interface IPrerequisite
    {
        string StatusMessage { get; }
        PrerequisiteCheckResult Check();
    }

    public interface IPrerequisiteProfile
    {
        IEnumerable<IPrerequisite> Prerequisites { get; }
    }
}
