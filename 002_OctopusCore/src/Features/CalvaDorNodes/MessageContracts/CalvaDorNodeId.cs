using CalvaDor.MessageContracts;
using Octopus.TinyTypes;

namespace Octopus.Core.Features.CalvaDorNodes.MessageContracts;

/// <summary>
/// Ids carry the "CalvaDorNodes-" prefix before a numeric part.
/// </summary>
public class CalvaDorNodeId(string value) : PrefixedNumericStringTinyType(value, "CalvaDorNodes-"), IIdTinyType
{
}
