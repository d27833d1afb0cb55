/*
 * Identifies a package by its id and the feed it comes from.
 */
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts.Features.Feeds;

namespace CalvaDor.Orchestration.ServerTasks.ExternalFeedTriggers;

public record EvaluatedPackageReference(
    PackageId PackageId,
    FeedIdOrName FeedIdOrName);
