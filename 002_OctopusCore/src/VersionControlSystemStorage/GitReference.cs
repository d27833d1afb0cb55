/*
 * A settable pair of a git ref and a commit, both shown by the debugger and left null by the
 * parameterless constructor; when both are set, ToGitCommitOrRef prefers the commit.
 */
using System;
using System.Diagnostics;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.VersionControlSystemStorage;

[Experimental]
[GenerateIDeepCloneable]
[GenerateIEquatable]
[DebuggerDisplay("{GitRef}, {GitCommit}")]
public partial class GitReference : IDeepCloneable<GitReference>, IEquatable<GitReference>
{
    public GitReference()
    {
    }

    public GitReference(string gitRef, string gitCommit)
    {
        GitRef = gitRef;
        GitCommit = gitCommit;
    }

    public string GitRef { get; set; }
    public string GitCommit { get; set; }
}
