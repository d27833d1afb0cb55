namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution;

/// <summary>
/// Helm values files an action takes from the project's repository: the Git dependency (by name,
/// within the same action) and the file path filters that pick the files.
/// </summary>
public record ProjectHelmValuesDependencyDto(string GitDependencyName, string[] FilePathFilters);
