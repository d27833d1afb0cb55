/*
 * Pairs an attachment store key with a JSON patch ID as one value.
 */
using CalvaDor.MessageContracts.Features.Kubernetes;

namespace Octopus.Core.Features.Kubernetes;

public record JsonPatchAttachmentKey(string AttachmentStoreKey, JsonPatchId JsonPatchId);
