using System;
using Octopus.TinyTypes;

namespace CalvaDor.ExecutionsV2.Model;

/// <summary>
/// Strongly typed id for a known execution error (a uniqueidentifier column).
/// </summary>
public class KnownExecutionErrorId : GuidTinyType
{
    public KnownExecutionErrorId(Guid value)
        : base(value)
    {
    }

    /// <summary>
    /// The default constructor takes a random Guid.
    /// </summary>
    public KnownExecutionErrorId()
        : base(Guid.NewGuid())
    {
    }
}
