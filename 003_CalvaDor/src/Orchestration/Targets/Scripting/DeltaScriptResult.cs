/*
 * Plain data holders for an artifact collected from a target (name, path and a settable length)
 * and for a delta package on the remote machine. An extension checks whether a script result's
 * package verification carries a given hash.
 */
namespace CalvaDor.Orchestration.Targets.Scripting
{
    public class CollectedArtifact
    {
        public CollectedArtifact(string name, string path)
        {
            Name = name;
            Path = path;
        }

        public string Name { get; }
        public string Path { get; }
        public long Length { get; set; }
    }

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

    public static class DeltaScriptResult
    {
        public static bool Matches(this ScriptResult scriptResult, string hash)
        {
            // A null PackageVerification counts as no match rather than throwing. The string ==
            // comparison of hashes is ordinal and case-sensitive.
            return scriptResult.PackageVerification != null && scriptResult.PackageVerification.Hash == hash;
        }
    }
}
