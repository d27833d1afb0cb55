// Stand-in for the Argo CD gateway's message contracts (outside code that no registry here serves): written from this program's calls.
using CalvaDor.MessageContracts.Grpc;

namespace Octopus.ArgoCD.Gateway.MessageContracts;

// The request/reply pairs sent over the gateway's streams, matched by their request id (the
// generated RequestId property).

public partial class GetInfoRequest : IHaveUnaryRequestId;
public partial class GetInfoResponse : IHaveUnaryRequestId;
public partial class GetGatewayLogsRequest : IHaveUnaryRequestId;
public partial class GetGatewayLogsResponse : IHaveUnaryRequestId;
public partial class ListApplicationsRequest : IHaveUnaryRequestId;
public partial class ListApplicationsResponse : IHaveUnaryRequestId;
public partial class SyncApplicationRequest : IHaveUnaryRequestId;
public partial class SyncApplicationResponse : IHaveUnaryRequestId;
public partial class GetResourceManifestsRequest : IHaveUnaryRequestId;
public partial class GetResourceManifestsResponse : IHaveUnaryRequestId;
public partial class GetResourceEventsRequest : IHaveUnaryRequestId;
public partial class GetResourceEventsResponse : IHaveUnaryRequestId;
public partial class GetPodLogsRequest : IHaveUnaryRequestId;
public partial class GetPodLogsResponse : IHaveUnaryRequestId;
