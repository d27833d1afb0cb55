/*
 * Master key action for PKCE code verifiers, keyed by PkceCodeVerifierId. It only passes its
 * dependencies to AbstractMasterKeyAction.
 */
using System.Linq.Expressions;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Security.Pkce;
using Serilog;

namespace Octopus.Core.Features.MasterKey.Actions;

public class PkceCodeVerifierMasterKeyAction(
    IMasterKeyTransactionProvider transactionProvider,
    IRawEventStore rawEventStore,
    ILogger logger)
    : AbstractMasterKeyAction<PkceCodeVerifier, PkceCodeVerifierId>(transactionProvider, rawEventStore, logger);
