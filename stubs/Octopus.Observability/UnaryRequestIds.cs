// Stand-in for the Kubernetes monitor's message contracts (outside code that no registry here serves): written from this program's calls.
using CalvaDor.MessageContracts.Grpc;

namespace Octopus.Observability.MessageContracts;

// The info stream's request/reply pair, matched by its request id (the generated RequestId property).

public partial class GetInfoRequest : IHaveUnaryRequestId;
public partial class GetInfoResponse : IHaveUnaryRequestId;
