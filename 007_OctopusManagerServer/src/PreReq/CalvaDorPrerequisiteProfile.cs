/*
 * Supplies a fixed list of two prerequisites, Windows 2008 or later and PowerShell, built once in
 * the constructor and read-only to callers.
 */
using System.Collections.Generic;
using Octopus.Manager.Server.PreReq;

namespace Octopus.Manager.Server.PreReq
{
    public class CalvaDorPrerequisiteProfile : IPrerequisiteProfile
    {
        public CalvaDorPrerequisiteProfile()
        {
            Prerequisites = new IPrerequisite[] {
                new Windows2008AndAbovePrerequisite(), 
                new PowerShellPrerequisite(),
            };
        }

        public IEnumerable<IPrerequisite> Prerequisites { get; private set; }
    }
}
