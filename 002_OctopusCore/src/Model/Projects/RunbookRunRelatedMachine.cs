/*
 * Records one link between a runbook run id and a machine id as its own row with an integer key;
 * its EF Core configuration adds nothing beyond conventions.
 */
using System.ComponentModel;
using Octopus.Data.Model;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Octopus.Core.Model.Projects;

[DisplayName("Runbook Run Related Machine")]
public class RunbookRunRelatedMachine : IDocument<int>, IId<int>, ICanBePersisted, INamed, IAmExcludedFromAuditFilterDocumentTypes
{
    public RunbookRunRelatedMachine(RunbookRunId runbookRunId, string machineId)
    {
        RunbookRunId = runbookRunId;
        MachineId = machineId;
    }

    /// <summary>
    /// The display name is just the integer Id as text.
    /// </summary>
    string INamed.Name => Id.ToString();
    /// <summary>
    /// The setter is internal, so code outside this assembly cannot assign the key.
    /// </summary>
    public int Id { get; internal set; }
    public RunbookRunId RunbookRunId { get; set; }
    public string MachineId { get; set; }
}

public class RunbookRunRelatedMachineEntityTypeConfiguration : IEntityTypeConfiguration<RunbookRunRelatedMachine>
{
    /// <summary>
    /// Adds no configuration beyond EF Core's conventions.
    /// </summary>
    public void Configure(EntityTypeBuilder<RunbookRunRelatedMachine> builder)
    {
    }
}
