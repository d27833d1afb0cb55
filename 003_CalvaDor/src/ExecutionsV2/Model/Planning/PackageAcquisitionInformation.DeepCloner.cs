using System.Collections.Immutable;
using System.Linq;
using Octopus.Core.ExecutionsV2.Infrastructure.Cloners;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;

namespace CalvaDor.ExecutionsV2.Model.Planning;

// This is a generated file, do NOT edit it!
// It is generated from the {Infrastructure}.Generator project


/// <summary>
/// Provides the ability to deep clone <see cref="PackageAcquisitionInformation"/>
/// </summary>
public partial class PackageAcquisitionInformation : IDeepCloneable<PackageAcquisitionInformation>
{
    /// <summary>
    /// Creates a new <see cref="PackageAcquisitionInformation"/> instance which is a deep clone of the
    /// specified <see cref="PackageAcquisitionInformation"/> instance
    /// </summary>
    /// <param name="source">The <see cref="PackageAcquisitionInformation"/> instance to deep clone</param>
    protected PackageAcquisitionInformation(PackageAcquisitionInformation source)
    {
        ReferenceId = source.ReferenceId;
        AcquisitionInformation = source.AcquisitionInformation != null
            ? DictionaryStringStringCloner.DeepClone(source.AcquisitionInformation)
            : null!;
    }


    /// <summary>
    /// Creates a new <see cref="PackageAcquisitionInformation"/> instance which is a deep clone of this instance
    /// </summary>
    /// <returns>A new instance of <see cref="PackageAcquisitionInformation"/> which is a deep clone of this instance</returns>
    public virtual PackageAcquisitionInformation DeepClone() => new(this);
}
