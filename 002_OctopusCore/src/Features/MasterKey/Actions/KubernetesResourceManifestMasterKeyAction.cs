/*
 * Master key action for Kubernetes resource manifests kept as encrypted attachments. It takes an
 * IEventStore rather than IRawEventStore, along with the attachment store and file system, and
 * passes them all to AbstractEncryptedAttachmentsMasterKeyAction.
 */
using Octopus.Core.Model.Artifacts;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Kubernetes;
using Octopus.Shared.Util;
using Serilog;

namespace Octopus.Core.Features.MasterKey.Actions;

public class KubernetesResourceManifestMasterKeyAction(
    MasterKeyEncryptedAttachmentStore masterKeyEncryptedAttachmentStore,
    IOctopusFileSystem fileSystem,
    IEventStore eventStore,
    ILogger logger)
    : AbstractEncryptedAttachmentsMasterKeyAction<KubernetesResourceManifest>(masterKeyEncryptedAttachmentStore,
        fileSystem, eventStore, logger);
