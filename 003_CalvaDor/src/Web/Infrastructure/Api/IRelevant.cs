/*
 * Holds a settable list of Type objects named ResourceTypes.
 */
using System;
using System.Collections.Generic;

namespace CalvaDor.Web.Infrastructure.Api
{
    public interface IRelevant
    {
        List<Type> ResourceTypes { get; set; }
    }
}
