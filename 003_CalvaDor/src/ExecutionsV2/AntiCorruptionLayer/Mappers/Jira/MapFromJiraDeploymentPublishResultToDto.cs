/*
 * Builds the message DTO for a Jira deployment publish result by wrapping each of its five strings
 * with `ToSensitiveString`.
 */
using Octopus.Data.Model;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.Jira;
using CalvaDor.Extensibility.JiraIntegration.API;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers.Jira;

public static class MapFromJiraDeploymentPublishResultToDto
{
    public static JiraDeploymentPublishResultDto Map(JiraDeploymentPublishResult result)
    {
        // The field order (Block, Info, Warning, Error, FailureReason) matches the reverse mapper.
        // No null handling is done here; any null field goes straight into the extension.
        return new JiraDeploymentPublishResultDto(
            result.Block.ToSensitiveString(),
            result.Info.ToSensitiveString(),
            result.Warning.ToSensitiveString(),
            result.Error.ToSensitiveString(),
            result.FailureReason.ToSensitiveString()
        );
    }
}
