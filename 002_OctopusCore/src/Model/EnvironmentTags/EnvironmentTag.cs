/*
 * A persisted row that links one environment id to one tag id.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Octopus.Data.Model;

namespace Octopus.Core.Model.EnvironmentTags;

[Table("EnvironmentTag")]
public record EnvironmentTag(string EnvironmentId, string TagId) : ICanBePersisted;
