namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution.ActionCustomProperties;

/// <summary>
/// What an Argo CD action works on: the gateways of its deployable applications (each once), those
/// applications, and the applications it cannot deploy, each with its gateway.
/// </summary>
public record ArgoCDActionCustomPropertiesDto(
    ExecutionsArgoCDGatewayDto[] Gateways,
    ExecutionsArgoCDApplicationDto[] Applications,
    (ExecutionsArgoCDApplicationDto Application, ExecutionsArgoCDGatewayDto Gateway)[] UndeployableApplications)
    : ExecutionActionCustomPropertiesDto;
