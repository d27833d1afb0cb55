using System.Collections.Immutable;
using System.Linq;
using Octopus.Core.ExecutionsV2.Infrastructure.Cloners;
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.Core.Model.Cloning.DeepCloners;
using Octopus.Core.Packages;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;

namespace CalvaDor.ExecutionsV2.Model.Planning;

// This is a generated file, do NOT edit it!
// It is generated from the {Infrastructure}.Generator project


/// <summary>
/// Provides the ability to deep clone <see cref="RequiredRetentionProcessing"/>
/// </summary>
public partial class RequiredRetentionProcessing : IDeepCloneable<RequiredRetentionProcessing>
{
    /// <summary>
    /// Creates a new <see cref="RequiredRetentionProcessing"/> instance which is a deep clone of the
    /// specified <see cref="RequiredRetentionProcessing"/> instance
    /// </summary>
    /// <param name="source">The <see cref="RequiredRetentionProcessing"/> instance to deep clone</param>
    protected RequiredRetentionProcessing(RequiredRetentionProcessing source)
        : this(source.MachineId, source.RetentionTokens?.ToList()!)
    {
    }


    /// <summary>
    /// Creates a new <see cref="RequiredRetentionProcessing"/> instance which is a deep clone of this instance
    /// </summary>
    /// <returns>A new instance of <see cref="RequiredRetentionProcessing"/> which is a deep clone of this instance</returns>
    public virtual RequiredRetentionProcessing DeepClone() => new(this);
}
