using System;
using System.Collections.Immutable;
using System.Linq;
using Octopus.Core.ExecutionsV2.Infrastructure.Cloners;
using Octopus.Core.Model.Cloning.DeepCloners;
using Octopus.Core.Packages;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;
using CalvaDor.Extensibility.EqualityComparers;
using Octopus.Versioning;

namespace CalvaDor.ExecutionsV2.Model.Planning;

// This is a generated file, do NOT edit it!
// It is generated from the {Infrastructure}.Generator project


/// <summary>
/// Provides the ability to deep clone <see cref="StagedPackage"/>
/// </summary>
public partial class StagedPackage : IDeepCloneable<StagedPackage>
{
    /// <summary>
    /// Creates a new <see cref="StagedPackage"/> instance which is a deep clone of the
    /// specified <see cref="StagedPackage"/> instance
    /// </summary>
    /// <param name="source">The <see cref="StagedPackage"/> instance to deep clone</param>
    protected StagedPackage(StagedPackage source)
    {
        PackageId = source.PackageId;
        Version = source.Version is not null ? VersionDeepCloner.DeepClone(source.Version) : null!;
        FullPathOnRemoteMachine = source.FullPathOnRemoteMachine;
        Hash = source.Hash;
        Size = source.Size;
    }


    /// <summary>
    /// Creates a new <see cref="StagedPackage"/> instance which is a deep clone of this instance
    /// </summary>
    /// <returns>A new instance of <see cref="StagedPackage"/> which is a deep clone of this instance</returns>
    public virtual StagedPackage DeepClone() => new(this);
}
