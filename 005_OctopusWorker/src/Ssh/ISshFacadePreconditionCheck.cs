/*
 * Lets a precondition check be given the SSH facade it works through.
 */
namespace Octopus.Worker.Ssh
{
    internal interface ISshFacadePreconditionCheck
    {
        SshRemoteEndpointFacade SshRemoteEndpointFacade { get; set; }
    }
}
