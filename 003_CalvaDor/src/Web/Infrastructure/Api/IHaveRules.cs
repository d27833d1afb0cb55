/*
 * Exposes a mutable list of IRule entries attached to the implementing object.
 */
using System.Collections.Generic;

namespace CalvaDor.Web.Infrastructure.Api
{
    public interface IHaveRules
    {
        List<IRule> Rules { get; }
    }
}
