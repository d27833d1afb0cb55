/*
 * Prerequisite set with a single check, WindowsAuthenticationPrerequisite, for the IIS Windows
 * Authentication feature.
 */
using System.Collections.Generic;

namespace Octopus.Manager.Server.PreReq
{
    public class WindowsAuthenticationPrerequisiteProfile : IPrerequisiteProfile
    {
        public WindowsAuthenticationPrerequisiteProfile()
        {
            Prerequisites = new IPrerequisite[]
            {
                new WindowsAuthenticationPrerequisite(),
            };
        }

        public IEnumerable<IPrerequisite> Prerequisites { get; private set; }
    }
}
