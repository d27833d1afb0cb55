/*
 * Master key action for Kubernetes execution sensitive values, keyed by their own id type. It only
 * passes the transaction provider, event store and logger to AbstractMasterKeyAction.
 */
using System.Linq.Expressions;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Kubernetes;
using CalvaDor.MessageContracts.Features.Kubernetes;
using Serilog;

namespace Octopus.Core.Features.MasterKey.Actions;

public class KubernetesExecutionSensitiveValuesMasterKeyAction(
    IMasterKeyTransactionProvider transactionProvider,
    IRawEventStore eventStore,
    ILogger logger)
    : AbstractMasterKeyAction<KubernetesExecutionSensitiveValues, KubernetesExecutionSensitiveValuesId>(transactionProvider,
        eventStore,
        logger);
