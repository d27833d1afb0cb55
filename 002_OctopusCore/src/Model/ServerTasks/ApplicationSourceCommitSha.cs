/*
 * One commit SHA for one source index of an application on a gateway.
 */
namespace Octopus.Core.Model.ServerTasks
{
    public record ApplicationSourceCommitSha(string GatewayId, string ApplicationId, int Index, string CommitSha);
}
