/*
 * An empty reply message that carries no data at all.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.TagSets.MessageContracts;

[MessageContract]
public class DeleteTagSetResponse;
