/*
 * Describes a package file on a remote machine by its full path, hash and size, all of which are
 * fixed at construction.
 */
namespace Octopus.Core.Orchestration.Targets.Scripting;

public class DeltaPackage
{
    public DeltaPackage(string fullPathOnRemoteMachine, string hash, long size)
    {
        FullPathOnRemoteMachine = fullPathOnRemoteMachine;
        Hash = hash;
        Size = size;
    }

    public string FullPathOnRemoteMachine { get; }
    public string Hash { get; }
    public long Size { get; }
}
