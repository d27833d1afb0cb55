/*
 * Task arguments with no fields, so they carry no data.
 */
namespace CalvaDor.Web.Infrastructure.Authentication
{
    public class SynchronizeExternalSecurityGroupsForUsersTaskArguments
    {
    }
}
