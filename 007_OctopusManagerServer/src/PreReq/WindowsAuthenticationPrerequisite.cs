/*
 * Windows feature check that asks for the IIS Windows Authentication feature to be enabled, with
 * its own status text.
 */
namespace Octopus.Manager.Server.PreReq
{
    public class WindowsAuthenticationPrerequisite : WindowsFeaturesPrerequisite
    {
        public WindowsAuthenticationPrerequisite() : base(new[] { "IIS-WindowsAuthentication" })
        {
        }

        public override string StatusMessage
        {
            get { return "Checking that the Windows Authentication feature is enabled..."; }
        }
    }
}
