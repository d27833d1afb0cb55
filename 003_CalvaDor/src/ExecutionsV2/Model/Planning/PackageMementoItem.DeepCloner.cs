using System.Collections.Immutable;
using System.Linq;
using Octopus.Core.ExecutionsV2.Infrastructure.Cloners;
using Octopus.Core.Packages;
using Octopus.Core.Model.Cloning.DeepCloners;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.Extensibility.EqualityComparers;

namespace CalvaDor.ExecutionsV2.Model.Planning;

// This is a generated file, do NOT edit it!
// It is generated from the {Infrastructure}.Generator project


/// <summary>
/// Provides the ability to deep clone <see cref="PackageMementoItem"/>
/// </summary>
public partial class PackageMementoItem : IDeepCloneable<PackageMementoItem>
{
    /// <summary>
    /// Creates a new <see cref="PackageMementoItem"/> instance which is a deep clone of the
    /// specified <see cref="PackageMementoItem"/> instance
    /// </summary>
    /// <param name="source">The <see cref="PackageMementoItem"/> instance to deep clone</param>
    protected PackageMementoItem(PackageMementoItem source)
    {
        Id = source.Id;
        PackageIdentity = source.PackageIdentity?.DeepClone()!;
        StoredPackage = source.StoredPackage?.DeepClone()!;
    }


    /// <summary>
    /// Creates a new <see cref="PackageMementoItem"/> instance which is a deep clone of this instance
    /// </summary>
    /// <returns>A new instance of <see cref="PackageMementoItem"/> which is a deep clone of this instance</returns>
    public virtual PackageMementoItem DeepClone() => new(this);
}
