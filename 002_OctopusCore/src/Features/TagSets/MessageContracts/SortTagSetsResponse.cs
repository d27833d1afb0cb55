/*
 * An empty reply message with no fields.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.TagSets.MessageContracts;

[MessageContract]
public class SortTagSetsResponse;
