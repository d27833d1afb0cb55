using CalvaDor.MessageContracts.Features.Feeds;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution;

/// <summary>
/// A package an action references: the feed it comes from (by id or name), where it is acquired,
/// and, for a step package input, the key of that input.
/// </summary>
public record PackageReferenceDto(
    bool IsPrimaryPackage,
    string Name,
    string PackageId,
    string? AcquisitionLocation,
    string? StepPackageInputsReferenceId,
    FeedIdOrName FeedIdOrName);
