/*
 * Prerequisite set that checks only for PowerShell, using PowerShellPrerequisite.
 */
using System.Collections.Generic;

namespace Octopus.Manager.Server.PreReq
{
    public class TentaclePrerequisiteProfile : IPrerequisiteProfile
    {
        public TentaclePrerequisiteProfile()
        {
            Prerequisites = new IPrerequisite[]
            {
                new PowerShellPrerequisite()
            };
        }

        public IEnumerable<IPrerequisite> Prerequisites { get; private set; }
    }
}
